/*
 * Lists stock lots filtered by a scope code, search text and a show-empty flag, and reloads from
 * the server whenever any of the three changes. LoadAsync takes a token from StartLoad and checks
 * it with IsLatestLoad after the await; a reply that fails the check leaves Lots and IsLoading
 * untouched. Receiving a lot and opening one both show modal windows owned by the first
 * application window, and the list reloads when the dialog reports a change.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;
using FurnitureCrm.Desktop.Views;

namespace FurnitureCrm.Desktop.ViewModels;

/// <summary>Фильтр-сегмент «что показать»: все партии / только свободные / только под заказы.</summary>
public class LotScopeOption
{
    /// <summary>
    /// Sent as the scope argument of GetStockLotsAsync.
    /// </summary>
    public string Code { get; init; } = "all";
    public string Title { get; init; } = "";
}

/// <summary>
/// Партии — остатки в рулонах/листах: сколько физически лежит,
/// сколько из этого уже куплено под конкретные заказы и свободно под новые.
/// </summary>
public class StockLotsViewModel : ViewModelBase
{
    private readonly ApiService _apiService;

    /// <summary>
    /// LoadAsync refills this same instance with Clear and Add rather than replacing it.
    /// </summary>
    private ObservableCollection<StockLot> _lots = new();
    private LotScopeOption _selectedScope;
    private string _searchText = "";
    private bool _showEmpty;
    private bool _isLoading;
    private string _statusText = "";

    public StockLotsViewModel(ApiService apiService)
    {
        _apiService = apiService;

        // The three scope codes offered; the first, "all", is the initial selection.
        Scopes = new List<LotScopeOption>
        {
            new() { Code = "all", Title = "Все партии" },
            new() { Code = "free", Title = "Свободные остатки" },
            new() { Code = "reserved", Title = "Куплено под заказы" }
        };
        _selectedScope = Scopes[0];

        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        ReceiveCommand = new RelayCommand(async _ => await ReceiveAsync());
        OpenLotCommand = new RelayCommand<StockLot>(async lot => await OpenLotAsync(lot));

        _ = LoadAsync();
    }

    public List<LotScopeOption> Scopes { get; }

    public ObservableCollection<StockLot> Lots
    {
        get => _lots;
        set => SetProperty(ref _lots, value);
    }

    public LotScopeOption SelectedScope
    {
        get => _selectedScope;
        // Changing the scope reloads the list at once.
        set { if (SetProperty(ref _selectedScope, value)) _ = LoadAsync(); }
    }

    public string SearchText
    {
        get => _searchText;
        // Every keystroke starts a new load; overlapping requests can finish out of order, and
        // only the latest load fills the list.
        set { if (SetProperty(ref _searchText, value)) _ = LoadAsync(); }
    }

    public bool ShowEmpty
    {
        get => _showEmpty;
        set { if (SetProperty(ref _showEmpty, value)) _ = LoadAsync(); }
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public ICommand RefreshCommand { get; }
    public ICommand ReceiveCommand { get; }
    public ICommand OpenLotCommand { get; }

    public async Task LoadAsync()
    {
        var load = StartLoad();
        try
        {
            IsLoading = true;
            StatusText = "⏳ Загрузка партий...";
            // Sends the current scope code, search text and empty flag; the last two arguments are
            // always null here.
            var items = await _apiService.GetStockLotsAsync(SelectedScope.Code, SearchText, ShowEmpty, null, null);
            // A reply rejected by IsLatestLoad returns before Lots is touched.
            if (!IsLatestLoad(load)) return;
            Lots.Clear();
            foreach (var lot in items)
                Lots.Add(lot);
            StatusText = $"✅ Партий: {Lots.Count}";
        }
        catch (Exception ex)
        {
            // The error branch runs without the latest-load check, so any failed request clears
            // the status and shows a dialog.
            StatusText = "";
            await DialogService.ShowErrorAsync(DialogService.MainIdentifier, ex.Message, "Ошибка");
        }
        finally
        {
            // Only the latest load clears IsLoading, so an older request that finishes first does
            // not hide the indicator while a newer one is still running.
            if (IsLatestLoad(load)) IsLoading = false;
        }
    }

    private async Task ReceiveAsync()
    {
        try
        {
            // Categories are fetched again each time the receive window opens.
            var categories = await _apiService.GetStockCategoriesAsync(false);
            var window = new LotReceiveWindow(_apiService, categories)
            {
                Owner = Application.Current.Windows[0]
            };
            // The list reloads only when ShowDialog returns true; closing or cancelling the window
            // leaves it as it is.
            if (window.ShowDialog() == true)
                await LoadAsync();
        }
        catch (Exception ex)
        {
            await DialogService.ShowErrorAsync(DialogService.MainIdentifier, ex.Message, "Ошибка");
        }
    }

    private async Task OpenLotAsync(StockLot? lot)
    {
        if (lot is null) return;
        try
        {
            // The full lot is fetched by id instead of reusing the list row, and a null reply
            // opens nothing.
            var detail = await _apiService.GetStockLotAsync(lot.Id);
            if (detail is null) return;
            var window = new LotDetailWindow(_apiService, detail)
            {
                Owner = Application.Current.Windows[0]
            };
            window.ShowDialog();
            // Changed is read after the modal window closes and decides whether the list is
            // reloaded.
            if (window.Changed)
                await LoadAsync();
        }
        catch (Exception ex)
        {
            await DialogService.ShowErrorAsync(DialogService.MainIdentifier, ex.Message, "Ошибка");
        }
    }
}
