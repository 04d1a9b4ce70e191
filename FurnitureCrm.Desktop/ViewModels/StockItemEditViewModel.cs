/*
 * A form for creating or editing one stock item: a non-null existing item fills the fields and
 * makes SaveAsync call the update endpoint, while a new item starts from the first category and
 * its default unit. SaveAsync validates and trims the text fields, derives a missing name and
 * unit, and sends either an update or a create request. A returned item is passed out through
 * Saved; validation or server errors stay on the form in ErrorMessage. CancelCommand only raises
 * Cancelled.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Views;

namespace FurnitureCrm.Desktop.ViewModels;

/// <summary>
/// Форма позиции стока. Поля плотности и жёсткости показываются только для поролона.
/// </summary>
public class StockItemEditViewModel : ViewModelBase
{
    private readonly ApiService _apiService;
    /// <summary>
    /// Null means create mode; otherwise its Id selects the item to update.
    /// </summary>
    private readonly StockItem? _originalItem;

    private StockCategory? _selectedCategory;
    private bool _isSaving;
    private string _name = "";
    private string _collection = "";
    private string _variant = "";
    private string _unit = "";
    private string _sku = "";
    private string _densityText = "";
    private string _hardnessText = "";
    private string _notes = "";
    private bool _isActive = true;
    private string _errorMessage = "";

    public StockItemEditViewModel(ApiService apiService, StockItem? existingItem, IEnumerable<StockCategory> categories)
    {
        _apiService = apiService;
        _originalItem = existingItem;
        Categories = categories.ToList();

        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => !IsSaving);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke(this, EventArgs.Empty));

        if (existingItem is not null)
        {
            // If the item's CategoryId is not in the list, no category is selected and SaveAsync
            // refuses until one is picked.
            _selectedCategory = Categories.FirstOrDefault(c => c.Id == existingItem.CategoryId);
            _name = existingItem.Name;
            _collection = existingItem.Collection ?? "";
            _variant = existingItem.Variant ?? "";
            _unit = existingItem.Unit;
            _sku = existingItem.Sku ?? "";
            // "0.##" shows at most two decimals and no trailing zeros, so 25.50 becomes "25.5" and
            // 30 becomes "30".
            _densityText = existingItem.DensityKgM3?.ToString("0.##") ?? "";
            _hardnessText = existingItem.HardnessKpa?.ToString("0.##") ?? "";
            _notes = existingItem.Notes ?? "";
            _isActive = existingItem.IsActive;
        }
        else
        {
            _selectedCategory = Categories.FirstOrDefault();
            _unit = _selectedCategory?.DefaultUnit ?? "";
        }
    }

    public bool IsEditMode => _originalItem != null;
    public string Title => IsEditMode ? $"Позиция: {_originalItem!.Name}" : "Новая позиция";

    public List<StockCategory> Categories { get; }

    public StockCategory? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // Read before SetProperty overwrites the field. For example, with a category whose
            // default unit is "м" and a Unit field still holding "м", switching to a category with
            // "шт" sets "шт". A unit the user typed is kept, and edit mode never changes Unit.
            var lastCategoryUnit = _selectedCategory?.DefaultUnit;
            if (!SetProperty(ref _selectedCategory, value)) return;
            // IsFoam is computed from the category, so it is notified by hand.
            OnPropertyChanged(nameof(IsFoam));
            // Смена категории подставляет её единицу измерения в новой позиции — если поле
            // единицы ещё осталось со значением прежней категории.
            if (!IsEditMode && value is not null
                && (string.IsNullOrWhiteSpace(Unit) || Unit == lastCategoryUnit))
                Unit = value.DefaultUnit;
        }
    }

    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public string Collection { get => _collection; set => SetProperty(ref _collection, value); }
    public string Variant { get => _variant; set => SetProperty(ref _variant, value); }
    public string Unit { get => _unit; set => SetProperty(ref _unit, value); }
    public string Sku { get => _sku; set => SetProperty(ref _sku, value); }
    public string DensityText { get => _densityText; set => SetProperty(ref _densityText, value); }
    public string HardnessText { get => _hardnessText; set => SetProperty(ref _hardnessText, value); }
    /// <summary>Плотность/жёсткость имеют смысл только у поролона.</summary>
    public bool IsFoam => SelectedCategory?.Name == "Поролон";
    public string Notes { get => _notes; set => SetProperty(ref _notes, value); }
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
    public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }
    public bool IsSaving { get => _isSaving; set => SetProperty(ref _isSaving, value); }

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    public event EventHandler<StockItem?>? Saved;
    public event EventHandler? Cancelled;

    /// <summary>
    /// Whitespace-only or null becomes null, and anything else is trimmed, so "  A " becomes "A".
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private async Task SaveAsync()
    {
        ErrorMessage = "";
        if (SelectedCategory is null) { ErrorMessage = "Выберите категорию"; return; }
        var collection = NullIfBlank(Collection);
        var variant = NullIfBlank(Variant);
        // With a blank Name, the name is built from collection and variant: "Classic" and "Blue"
        // give "Classic Blue", and "Classic" alone gives "Classic". If all three are blank, the
        // result is "", which the next check rejects.
        var name = NullIfBlank(Name) ?? string.Join(" ", new[] { collection, variant }.Where(p => p != null));
        if (string.IsNullOrWhiteSpace(name)) { ErrorMessage = "Укажите название или коллекцию"; return; }
        // A blank unit falls back to the category default.
        var unit = NullIfBlank(Unit) ?? SelectedCategory.DefaultUnit;

        // Outside the foam category both stay null even if the text fields hold values, so those
        // values are dropped on save. Blank foam fields are also sent as null.
        decimal? density = null, hardness = null;
        if (IsFoam)
        {
            if (!string.IsNullOrWhiteSpace(DensityText))
            {
                // Zero is rejected along with negatives and unparsable text.
                if (!InputParsing.TryParseDecimal(DensityText, out var d) || d <= 0)
                { ErrorMessage = "Плотность — число больше нуля (кг/м³)"; return; }
                density = d;
            }
            if (!string.IsNullOrWhiteSpace(HardnessText))
            {
                if (!InputParsing.TryParseDecimal(HardnessText, out var h) || h <= 0)
                { ErrorMessage = "Жёсткость — число больше нуля (кПа)"; return; }
                hardness = h;
            }
        }

        try
        {
            // SaveCommand's predicate reads IsSaving, so saving cannot start twice; finally clears
            // it even after an error.
            IsSaving = true;
            StockItem? item;
            if (IsEditMode)
            {
                item = await _apiService.UpdateStockItemAsync(_originalItem!.Id, new StockItemUpdate
                {
                    CategoryId = SelectedCategory.Id,
                    Name = name,
                    Unit = unit,
                    Collection = collection,
                    Variant = variant,
                    Sku = NullIfBlank(Sku),
                    DensityKgM3 = density,
                    HardnessKpa = hardness,
                    Notes = NullIfBlank(Notes),
                    IsActive = IsActive
                });
            }
            else
            {
                // The create request has no IsActive field, unlike the update request.
                item = await _apiService.CreateStockItemAsync(new StockItemCreate
                {
                    CategoryId = SelectedCategory.Id,
                    Name = name,
                    Unit = unit,
                    Collection = collection,
                    Variant = variant,
                    Sku = NullIfBlank(Sku),
                    DensityKgM3 = density,
                    HardnessKpa = hardness,
                    Notes = NullIfBlank(Notes)
                });
            }
            // A null result raises no event and sets no error, so the form stays open.
            if (item is not null)
                Saved?.Invoke(this, item);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Ошибка сохранения: {ex.Message}";
        }
        finally
        {
            IsSaving = false;
        }
    }
}
