/*
 * Collects the fields of an incoming stock lot, validates the typed text and sends a
 * StockLotCreate to the API, raising Saved with the lot the server returns. All items are loaded
 * once into _allItems, and ApplyItemFilter rebuilds the bound Items from that list whenever the
 * category changes or the items are reloaded. Creating a new item opens an edit window and then
 * reloads the list, selecting the new item under all categories. Foam items also accept sheet
 * sizes, and an opening-balance lot clears the order number and locks it.
 */
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Views;

namespace FurnitureCrm.Desktop.ViewModels;

/// <summary>Поступление партии: номенклатура, количество, цена, заказ, поставщик и при закупке сохраняет партию.</summary>
public class LotReceiveViewModel : ViewModelBase
{
    /// <summary>
    /// An Id of 0 means no filter, because ApplyItemFilter shows every item when the selected
    /// category's Id is 0. The instance is static and shared.
    /// </summary>
    private static readonly StockCategory AllCategories = new() { Id = 0, Name = "Все категории" };

    private readonly ApiService _apiService;
    /// <summary>
    /// This list leaves out the sentinel and goes to the item edit window.
    /// </summary>
    private readonly List<StockCategory> _realCategories;
    private StockItem? _selectedItem;
    private bool _isOpening;
    private bool _isSaving;
    private List<StockItem> _allItems = new();
    private StockCategory _selectedCategory = AllCategories;
    private string _quantityText = "";
    private string _unitPriceText = "";
    private string _orderIdText = "";
    private string _supplier = "";
    private string _barcode = "";
    private string _lengthText = "";
    private string _widthText = "";
    private string _thicknessText = "";
    /// <summary>
    /// The date starts as today, and a cleared date falls back to today when saving.
    /// </summary>
    private DateTime? _receivedDate = DateTime.Today;
    private string _notes = "";
    private string _errorMessage = "";

    public LotReceiveViewModel(ApiService apiService, IEnumerable<StockCategory> categories)
    {
        _apiService = apiService;
        _realCategories = categories.ToList();
        // The sentinel comes first, matching the default value of _selectedCategory.
        Categories = new List<StockCategory> { AllCategories };
        Categories.AddRange(_realCategories);

        // The can-execute check blocks a second save while one is in progress.
        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => !IsSaving);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke(this, EventArgs.Empty));
        NewItemCommand = new RelayCommand(_ => CreateItem());

        // The constructor does not wait for the load; a failure shows up in ErrorMessage.
        _ = LoadItemsAsync();
    }

    public List<StockCategory> Categories { get; }

    /// <summary>Категория-фильтр списка номенклатуры.</summary>
    public StockCategory SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // A null from the binding becomes the sentinel, and the list is filtered again only
            // when the value actually changes.
            if (SetProperty(ref _selectedCategory, value ?? AllCategories))
                ApplyItemFilter();
        }
    }

    public ObservableCollection<StockItem> Items { get; } = new();

    public StockItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (SetProperty(ref _selectedItem, value))
            {
                // These computed properties depend on the selected item, so they are refreshed
                // here by hand.
                OnPropertyChanged(nameof(UnitLabel));
                OnPropertyChanged(nameof(IsFoam));
                OnPropertyChanged(nameof(QuantityLabel));
                OnPropertyChanged(nameof(PriceLabel));
            }
        }
    }

    public string UnitLabel => SelectedItem?.Unit ?? "";
    public string QuantityLabel => string.IsNullOrEmpty(UnitLabel) ? "Количество" : "Количество, " + UnitLabel;
    public string PriceLabel => string.IsNullOrEmpty(UnitLabel) ? "Цена за единицу, ₽" : "Цена за " + UnitLabel + ", ₽";
    /// <summary>
    /// Foam is detected by an exact match on the category name.
    /// </summary>
    public bool IsFoam => SelectedItem?.CategoryName == "Поролон";

    public string QuantityText
    {
        get => _quantityText;
        set { if (SetProperty(ref _quantityText, value)) OnPropertyChanged(nameof(TotalText)); }
    }

    public string UnitPriceText
    {
        get => _unitPriceText;
        set { if (SetProperty(ref _unitPriceText, value)) OnPropertyChanged(nameof(TotalText)); }
    }

    public string OrderIdText { get => _orderIdText; set => SetProperty(ref _orderIdText, value); }
    public string Supplier { get => _supplier; set => SetProperty(ref _supplier, value); }
    public string Barcode { get => _barcode; set => SetProperty(ref _barcode, value); }

    public string LengthText { get => _lengthText; set => SetProperty(ref _lengthText, value); }
    public string WidthText { get => _widthText; set => SetProperty(ref _widthText, value); }
    public string ThicknessText { get => _thicknessText; set => SetProperty(ref _thicknessText, value); }

    public DateTime? ReceivedDate { get => _receivedDate; set => SetProperty(ref _receivedDate, value); }
    public string Notes { get => _notes; set => SetProperty(ref _notes, value); }

    /// <summary>Оприходование остатков при вводе: без заказа.</summary>
    public bool IsOpening
    {
        get => _isOpening;
        set
        {
            if (SetProperty(ref _isOpening, value))
            {
                // Turning opening on clears the order number; turning it off does not bring it
                // back.
                if (value) OrderIdText = "";
                OnPropertyChanged(nameof(CanEditOrder));
            }
        }
    }

    public bool CanEditOrder => !IsOpening;

    public string TotalText
    {
        get
        {
            // If either field fails to parse, the total is shown as empty. For example, a quantity
            // of 3 at 150 shows 450, with up to two decimals.
            if (!InputParsing.TryParseDecimal(QuantityText, out var qty) ||
                !InputParsing.TryParseDecimal(UnitPriceText, out var price))
                return "";
            return $"Стоимость партии: {qty * price:0.##} ₽";
        }
    }

    public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

    public bool IsSaving
    {
        get => _isSaving;
        set => SetProperty(ref _isSaving, value);
    }

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand NewItemCommand { get; }

    public event EventHandler<StockLotDetail>? Saved;
    public event EventHandler? Cancelled;

    private async Task LoadItemsAsync(int? selectItemId = null)
    {
        try
        {
            _allItems = await _apiService.GetStockItemsAsync(null, null, false);
            ApplyItemFilter();

            if (selectItemId.HasValue)
            {
                // Showing all categories makes sure the new item is in Items whatever its
                // category; the setter filters again only if the category actually changes.
                SelectedCategory = AllCategories;
                // The item is matched by Id because the reloaded list holds new objects.
                SelectedItem = Items.FirstOrDefault(i => i.Id == selectItemId.Value);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Не удалось загрузить номенклатуру: " + ex.Message;
        }
    }

    private void ApplyItemFilter()
    {
        // If the selected object is missing after filtering, it is looked up again by Id. This
        // gives null when the item is outside the current category.
        var current = SelectedItem;
        Items.Clear();
        foreach (var item in _allItems.Where(i => SelectedCategory.Id == 0 || i.CategoryId == SelectedCategory.Id))
            Items.Add(item);

        if (current != null && !Items.Contains(current))
            SelectedItem = Items.FirstOrDefault(i => i.Id == current.Id);
    }

    private void CreateItem()
    {
        var win = new StockItemEditWindow(_apiService, null, _realCategories);
        if (win.ShowDialog() == true && win.SavedItem != null)
            _ = LoadItemsAsync(win.SavedItem.Id);
    }

    private async Task SaveAsync()
    {
        ErrorMessage = "";
        // Checks run in order, and the first one that fails sets its message and stops the save.
        if (SelectedItem == null)
        {
            ErrorMessage = "Выберите позицию";
            return;
        }

        // The quantity must parse and be greater than zero; 0 and negative values are rejected.
        if (!InputParsing.TryParseDecimal(QuantityText, out var qty) || qty <= 0)
        {
            ErrorMessage = "Количество — число больше нуля";
            return;
        }

        // A blank price is sent as 0 because the parse is skipped, and a negative price is
        // rejected.
        var price = 0m;
        if (!string.IsNullOrWhiteSpace(UnitPriceText) &&
            (!InputParsing.TryParseDecimal(UnitPriceText, out price) || price < 0))
        {
            ErrorMessage = "Цена — неотрицательное число";
            return;
        }

        if (!InputParsing.TryParseOptionalInt(OrderIdText, out var orderId))
        {
            ErrorMessage = "Номер заказа — целое число";
            return;
        }

        int? length = null, width = null, thickness = null;
        // Sizes are parsed only for foam; for any other item they are sent as null, even if
        // something was typed.
        if (IsFoam)
        {
            if (!InputParsing.TryParseOptionalInt(LengthText, out length) ||
                !InputParsing.TryParseOptionalInt(WidthText, out width) ||
                !InputParsing.TryParseOptionalInt(ThicknessText, out thickness))
            {
                ErrorMessage = "Размеры листа — целые числа в миллиметрах";
                return;
            }
        }

        try
        {
            // IsSaving is set inside the try, so the finally block always clears it.
            IsSaving = true;
            // The date is sent as yyyy-MM-dd, and blank supplier, barcode and notes are sent as
            // null.
            var create = new StockLotCreate
            {
                ItemId = SelectedItem.Id,
                Quantity = qty,
                UnitPrice = price,
                OrderId = orderId,
                Supplier = InputParsing.NullIfBlank(Supplier),
                Barcode = InputParsing.NullIfBlank(Barcode),
                LengthMm = length,
                WidthMm = width,
                ThicknessMm = thickness,
                ReceivedAt = (ReceivedDate ?? DateTime.Today).ToString("yyyy-MM-dd"),
                IsOpening = IsOpening,
                Notes = InputParsing.NullIfBlank(Notes)
            };

            var lot = await _apiService.CreateStockLotAsync(create);
            // A null response raises nothing and leaves the form open without a message.
            if (lot != null)
                Saved?.Invoke(this, lot);
        }
        catch (Exception ex)
        {
            // The exception message is shown exactly as raised.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }
}
