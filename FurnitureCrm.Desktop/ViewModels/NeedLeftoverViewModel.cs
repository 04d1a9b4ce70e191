/*
 * Runs a dialog that decides what happens to material left over on a need's lot: keep it as free
 * stock, write it off, or let the server apply the category's threshold rule. The constructor
 * starts loading the leftover info. Until that info arrives, saving is disabled and the texts show
 * a loading state. Once it is loaded, the rule option is preselected when a suggestion exists;
 * SaveAsync sends the chosen action and raises Saved with the service's result.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;

namespace FurnitureCrm.Desktop.ViewModels;

/// <summary>
/// Решение по остатку материала потребности: свободный остаток или отходы.
/// </summary>
public class NeedLeftoverViewModel : ViewModelBase
{
    private readonly ApiService _apiService;
    private readonly StockNeed _need;

    /// <summary>
    /// Null while loading or after a failed load; every computed text and the save command's
    /// can-execute check read it.
    /// </summary>
    private StockNeedLeftoverInfo? _info;
    private bool _useRule;
    private bool _useWriteoff;
    private bool _useFree;
    private bool _isSaving;
    private string _errorMessage = "";

    public NeedLeftoverViewModel(ApiService apiService, StockNeed need)
    {
        _apiService = apiService;
        _need = need;

        // Saving stays disabled until the leftover info has loaded and while a save is in flight.
        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => _info != null && !IsSaving);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke(this, EventArgs.Empty));

        // Fire-and-forget load; failures land in ErrorMessage instead of propagating.
        _ = LoadAsync();
    }

    public string Title => "Остаток материала";

    public string Subtitle => $"{_need.Name} — заказ #{_need.OrderId}";

    public string QuantityText => _info != null
        ? $"На партии осталось {_info.Quantity:0.##} {_info.Unit}"
        : "Загрузка…";

    public bool HasRule => _info?.SuggestedAction != null;

    /// <summary>
    /// Text appears only when both a threshold and a suggested action exist: with threshold 0.5 and
    /// action writeoff it reads "less than 0.5 — waste", and any other suggested action reads as
    /// free stock.
    /// </summary>
    public string RuleText => _info is { Threshold: not null } && _info.SuggestedAction != null
        ? (_info.SuggestedAction == "writeoff"
            ? $"Меньше {_info.Threshold:0.##} {_info.Unit} — по правилу это отходы"
            : $"Не меньше {_info.Threshold:0.##} {_info.Unit} — по правилу это свободный остаток")
        : "";

    public string NoRuleText => _info != null && !HasRule
        ? "Для этой категории порог остатка не задан — выберите действие."
        : "";

    public bool UseRule
    {
        get => _useRule;
        set => SetProperty(ref _useRule, value);
    }

    public bool UseWriteoff
    {
        get => _useWriteoff;
        set => SetProperty(ref _useWriteoff, value);
    }

    public bool UseFree
    {
        get => _useFree;
        set => SetProperty(ref _useFree, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public bool IsSaving
    {
        get => _isSaving;
        set => SetProperty(ref _isSaving, value);
    }

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    public event EventHandler<StockNeedLeftoverResult>? Saved;
    public event EventHandler? Cancelled;

    private async Task LoadAsync()
    {
        try
        {
            _info = await _apiService.GetStockNeedLeftoverAsync(_need.Id);
            // Preselects the rule option only when there is a suggestion; the computed texts read
            // _info directly, so their bindings are refreshed by hand.
            UseRule = HasRule;
            OnPropertyChanged(nameof(QuantityText));
            OnPropertyChanged(nameof(HasRule));
            OnPropertyChanged(nameof(RuleText));
            OnPropertyChanged(nameof(NoRuleText));
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    private async Task SaveAsync()
    {
        ErrorMessage = "";

        // Flags are checked in the order rule, writeoff, free, so the first true one wins; UseRule
        // and UseFree both true sends "auto".
        var action = UseRule ? "auto"
            : UseWriteoff ? "writeoff"
            : UseFree ? "free" : (string?)null;

        // With no option chosen nothing is sent and the user is asked to pick one.
        if (action == null)
        {
            ErrorMessage = "Выберите, что сделать с остатком";
            return;
        }

        try
        {
            IsSaving = true;
            var result = await _apiService.ResolveStockNeedLeftoverAsync(_need.Id, new StockNeedLeftoverRequest
            {
                Action = action
            });
            // Saved is raised only for a non-null result; otherwise the dialog stays open without
            // an error.
            if (result != null)
                Saved?.Invoke(this, result);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }
}
