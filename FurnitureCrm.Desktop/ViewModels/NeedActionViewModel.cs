/*
 * Runs a dialog that moves one stock need forward in one of four modes: marking it ordered from a
 * supplier, receiving material, issuing it to work, or taking it from a free lot already in stock.
 * The mode, fixed at construction, decides the title, button text, which input groups are visible
 * and which ApiService call SaveAsync makes. The need's supplier, expected price and quantity
 * pre-fill the inputs. SaveAsync validates the text fields, sends a single request and raises
 * Saved with the updated need the service returns, or shows the error text. In FromStock mode the
 * constructor also starts loading free lots for the need's item into FreeLots.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;

namespace FurnitureCrm.Desktop.ViewModels;

public class NeedActionViewModel : ViewModelBase
{
    private readonly ApiService _apiService;
    private readonly StockNeed _need;
    private readonly NeedActionMode _mode;

    /// <summary>
    /// A single shared sentinel heads Tasks so the picker has an explicit no-task entry; its Id 0
    /// is turned into a null TaskId when saving.
    /// </summary>
    private static readonly ProductionTask NoTask = new() { Id = 0, Title = "— без задания —" };

    private string _supplier;
    private string _priceText;
    private DateTime? _expectedDate;
    private string _quantityText;
    private StockItem? _selectedItem;
    private StockLot? _selectedLot;
    private bool _isSaving;

    // Поля прихода
    private string _barcode = "";
    private string _lengthText = "";
    private string _widthText = "";
    private string _thicknessText = "";
    /// <summary>
    /// Receiving defaults to today's date and to creating an expense.
    /// </summary>
    private DateTime? _receivedDate = DateTime.Today;
    private bool _createExpense = true;
    private ProductionTask _selectedTask = NoTask;

    private string _errorMessage = "";

    public ObservableCollection<StockLot> FreeLots { get; } = new();

    public NeedActionViewModel(ApiService apiService, StockNeed need, NeedActionMode mode,
        IEnumerable<ProductionTask> orderTasks, IReadOnlyList<StockItem> catalog)
    {
        _apiService = apiService;
        _need = need;
        _mode = mode;
        Catalog = new ObservableCollection<StockItem>(catalog);

        _supplier = need.Supplier ?? "";
        // Formatted with at most two decimals and no trailing zeros (3.10 shows as 3.1, separator
        // from the current culture); a null price leaves the field blank, which SaveAsync treats
        // as no price.
        _priceText = need.ExpectedPrice?.ToString("0.##") ?? "";
        _quantityText = need.Quantity.ToString("0.##");

        // NoTask goes first so it is the default choice ahead of the order's tasks.
        Tasks = new List<ProductionTask> { NoTask };
        Tasks.AddRange(orderTasks);

        // Preselects the catalog entry matching the need's item; it stays null when the need has
        // no item, which is the case ShowItemPicker asks the user to resolve.
        if (need.ItemId.HasValue)
            _selectedItem = Catalog.FirstOrDefault(i => i.Id == need.ItemId.Value);

        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => !IsSaving);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke(this, EventArgs.Empty));

        // Fire-and-forget load: LoadFreeLotsAsync catches its own exceptions and reports them
        // through ErrorMessage.
        if (mode == NeedActionMode.FromStock)
            _ = LoadFreeLotsAsync();
    }

    public string Title => _mode switch
    {
        NeedActionMode.Order => "Заказано у поставщика",
        NeedActionMode.Receive => "Получено",
        NeedActionMode.Issue => "Выдано в работу",
        _ => "Взять из имеющегося остатка"
    };

    public string Subtitle => $"{_need.Name} — нужно {_need.QuantityText} (заказ #{_need.OrderId})";

    public string SaveText => _mode switch
    {
        NeedActionMode.Order => " Отметить",
        NeedActionMode.Receive => " Принять",
        NeedActionMode.Issue => " Выдать",
        _ => " Списать с остатка"
    };

    public bool ShowOrder => _mode == NeedActionMode.Order;
    public bool ShowReceive => _mode == NeedActionMode.Receive;
    public bool ShowIssue => _mode == NeedActionMode.Issue;
    public bool ShowFromStock => _mode == NeedActionMode.FromStock;

    /// <summary>Потребность без привязки к позиции справочника — позицию выбирают при приходе.</summary>
    public bool ShowItemPicker => _mode == NeedActionMode.Receive && !_need.ItemId.HasValue;

    /// <summary>Для поролона приход вводят по размерам листа.</summary>
    public bool ShowFoamDims => _mode == NeedActionMode.Receive
                                && SelectedItem?.CategoryName == "Поролон";

    /// <summary>
    /// Quantity is hidden only in Order mode, where SaveAsync sends no quantity.
    /// </summary>
    public bool ShowQuantity => _mode != NeedActionMode.Order;
    public bool ShowTask => _mode is NeedActionMode.Issue or NeedActionMode.FromStock;

    public string QuantityLabel => _mode == NeedActionMode.Receive
        ? $"Получено фактически, {_need.Unit}"
        : $"Количество, {_need.Unit}";

    public string PriceLabel => _mode == NeedActionMode.Order
        ? "Ожидаемая цена за единицу, ₽"
        : "Цена за единицу, ₽";

    /// <summary>Позиции справочника для выбора при приходе.</summary>
    public ObservableCollection<StockItem> Catalog { get; }

    /// <summary>Новая позиция, заведённая прямо из окна прихода — сразу выбирается.</summary>
    public void AddCreatedItem(StockItem item)
    {
        Catalog.Add(item);
        // Going through the property rather than the field refreshes ShowFoamDims, so a newly
        // created foam item shows the sheet-size inputs at once.
        SelectedItem = item;
    }

    public List<ProductionTask> Tasks { get; }

    public StockItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            // ShowFoamDims depends on the selected item's category, so its binding is refreshed
            // whenever the selection actually changes.
            if (SetProperty(ref _selectedItem, value))
                OnPropertyChanged(nameof(ShowFoamDims));
        }
    }

    public ProductionTask SelectedTask
    {
        get => _selectedTask;
        // A null from the picker is stored as NoTask, so TaskId never sees a null selection.
        set => SetProperty(ref _selectedTask, value ?? NoTask);
    }

    public StockLot? SelectedLot
    {
        get => _selectedLot;
        set => SetProperty(ref _selectedLot, value);
    }

    public string Supplier
    {
        get => _supplier;
        set => SetProperty(ref _supplier, value);
    }

    public string PriceText
    {
        get => _priceText;
        set => SetProperty(ref _priceText, value);
    }

    public DateTime? ExpectedDate
    {
        get => _expectedDate;
        set => SetProperty(ref _expectedDate, value);
    }

    public string QuantityText
    {
        get => _quantityText;
        set => SetProperty(ref _quantityText, value);
    }

    public string Barcode
    {
        get => _barcode;
        set => SetProperty(ref _barcode, value);
    }

    public string LengthText
    {
        get => _lengthText;
        set => SetProperty(ref _lengthText, value);
    }

    public string WidthText
    {
        get => _widthText;
        set => SetProperty(ref _widthText, value);
    }

    public string ThicknessText
    {
        get => _thicknessText;
        set => SetProperty(ref _thicknessText, value);
    }

    public DateTime? ReceivedDate
    {
        get => _receivedDate;
        set => SetProperty(ref _receivedDate, value);
    }

    public bool CreateExpense
    {
        get => _createExpense;
        set => SetProperty(ref _createExpense, value);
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

    public event EventHandler<StockNeed>? Saved;
    public event EventHandler? Cancelled;

    private async Task LoadFreeLotsAsync()
    {
        try
        {
            // Requests only free lots, narrowed to the need's item id (null when the need has
            // none).
            var lots = await _apiService.GetStockLotsAsync(filter: "free", type: null, all: false,
                itemId: _need.ItemId);
            // Replaces the list contents in place so bound controls keep the same collection; an
            // empty result is reported through ErrorMessage, like a load failure.
            FreeLots.Clear();
            foreach (var l in lots) FreeLots.Add(l);
            if (FreeLots.Count == 0)
                ErrorMessage = "Свободных остатков этого материала нет";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Maps the NoTask sentinel (Id 0) to null; any other selected task sends its own Id.
    /// </summary>
    private int? TaskId => SelectedTask.Id != 0 ? SelectedTask.Id : null;

    private async Task SaveAsync()
    {
        // Cleared first so an error from a previous attempt does not linger after a successful
        // save.
        ErrorMessage = "";
        try
        {
            decimal? quantity = null;
            // When the quantity field is shown it is required and must be above zero: "0" or "abc"
            // stop here, "2,5" or "2.5" pass depending on InputParsing.
            if (ShowQuantity)
            {
                if (!InputParsing.TryParseDecimal(QuantityText, out var q) || q <= 0)
                {
                    ErrorMessage = "Количество — число больше нуля";
                    return;
                }
                quantity = q;
            }

            decimal? price = null;
            // Price is optional in every mode: blank sends null, zero is accepted, negatives are
            // rejected.
            if (!string.IsNullOrWhiteSpace(PriceText))
            {
                if (!InputParsing.TryParseDecimal(PriceText, out var p) || p < 0)
                {
                    ErrorMessage = "Цена — неотрицательное число";
                    return;
                }
                price = p;
            }

            // Set after the shared validation; every later return, including the checks inside the
            // switch, still passes through finally, which clears it.
            IsSaving = true;
            StockNeed? updated;

            switch (_mode)
            {
                case NeedActionMode.Order:
                    // ExpectedDate is sent as yyyy-MM-dd, or null when no date was picked.
                    updated = await _apiService.OrderStockNeedAsync(_need.Id, new StockNeedOrderRequest
                    {
                        Supplier = InputParsing.NullIfBlank(Supplier),
                        ExpectedPrice = price,
                        ExpectedDate = ExpectedDate?.ToString("yyyy-MM-dd")
                    });
                    break;

                case NeedActionMode.Receive:
                    // A catalog item must be chosen only when the need has none; otherwise ItemId
                    // is sent as null.
                    if (ShowItemPicker && SelectedItem == null)
                    {
                        ErrorMessage = "Выберите позицию справочника — так материал попадёт на склад";
                        return;
                    }
                    int? lengthMm = null, widthMm = null, thicknessMm = null;
                    // Sheet sizes are parsed only while the selected item is foam; otherwise all
                    // three stay null even if text was typed before the selection changed.
                    if (ShowFoamDims)
                    {
                        if (!InputParsing.TryParseOptionalInt(LengthText, out lengthMm)
                            || !InputParsing.TryParseOptionalInt(WidthText, out widthMm)
                            || !InputParsing.TryParseOptionalInt(ThicknessText, out thicknessMm))
                        {
                            ErrorMessage = "Размеры листа — целые числа в миллиметрах";
                            return;
                        }
                    }
                    // ReceivedAt falls back to today when the date picker is cleared;
                    // CreateExpense passes the checkbox value through.
                    updated = await _apiService.ReceiveStockNeedAsync(_need.Id, new StockNeedReceiveRequest
                    {
                        ItemId = ShowItemPicker ? SelectedItem?.Id : null,
                        Quantity = quantity,
                        UnitPrice = price,
                        Supplier = InputParsing.NullIfBlank(Supplier),
                        Barcode = InputParsing.NullIfBlank(Barcode),
                        LengthMm = lengthMm,
                        WidthMm = widthMm,
                        ThicknessMm = thicknessMm,
                        ReceivedAt = (ReceivedDate ?? DateTime.Today).ToString("yyyy-MM-dd"),
                        CreateExpense = CreateExpense
                    });
                    break;

                case NeedActionMode.Issue:
                    updated = await _apiService.IssueStockNeedAsync(_need.Id, new StockNeedIssueRequest
                    {
                        Quantity = quantity,
                        TaskId = TaskId
                    });
                    break;

                default:
                    // Every mode not listed above takes from stock and needs a lot picked from
                    // FreeLots; quantity and the optional task go with the lot id.
                    if (SelectedLot == null)
                    {
                        ErrorMessage = "Выберите партию из свободных остатков";
                        return;
                    }
                    updated = await _apiService.TakeStockNeedFromStockAsync(_need.Id, new StockNeedFromStockRequest
                    {
                        LotId = SelectedLot.Id,
                        Quantity = quantity,
                        TaskId = TaskId
                    });
                    break;
            }

            // Saved fires only for a non-null result; a null reply shows no error and leaves the
            // dialog open.
            if (updated != null)
                Saved?.Invoke(this, updated);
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
