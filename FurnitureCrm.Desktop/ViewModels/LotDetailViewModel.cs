/*
 * Backs a lot card: it shows one stock lot's fields as display strings, lists the lot's movements,
 * and opens a movement window for each movement type. When a movement is confirmed, it sets
 * Changed and fetches the lot again from the API. Apply then swaps in the new lot, refills
 * Movements and raises notifications for every computed text. Printing and message boxes use the
 * window given by ownerProvider as their owner, and closing is signalled through CloseRequested.
 */
using System.Threading.Tasks;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;
using FurnitureCrm.Desktop.Views;

namespace FurnitureCrm.Desktop.ViewModels;

/// <summary>Карточка партии: остаток, печать, история движений и их выполнение.</summary>
public class LotDetailViewModel : ViewModelBase
{
    private readonly ApiService _apiService;
    /// <summary>
    /// The owner is looked up each time a dialog opens, not fixed when this object is built.
    /// </summary>
    private readonly Func<Window?> _ownerProvider;
    private StockLotDetail _lot;

    public LotDetailViewModel(ApiService apiService, StockLotDetail lot, Func<Window?> ownerProvider)
    {
        _apiService = apiService;
        _ownerProvider = ownerProvider;
        _lot = lot;
        // Apply runs before the commands are created, so Movements and the text properties are
        // filled from the start.
        Apply(lot);

        // One movement window serves all four commands; only the type code passed to it differs.
        IssueCommand = new RelayCommand(_ => RunMovement("issue"));
        ReturnCommand = new RelayCommand(_ => RunMovement("return"));
        WriteoffCommand = new RelayCommand(_ => RunMovement("writeoff"));
        AdjustCommand = new RelayCommand(_ => RunMovement("adjustment"));
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));
        PrintReceiptCommand = new RelayCommand(async _ => await PrintReceiptAsync());
    }

    public StockLotDetail Lot
    {
        get => _lot;
        private set => SetProperty(ref _lot, value);
    }

    public ObservableCollection<StockMovement> Movements { get; } = new ObservableCollection<StockMovement>();

    /// <summary>Менялись ли остатки (любое движение) — чтобы обновить список на диалоге-владельце.</summary>
    public bool Changed { get; private set; }

    public string Title => $"Партия #{Lot.Id}";
    public string InfoLine => $"{Lot.ItemName} ({Lot.CategoryName})";
    /// <summary>
    /// The total is QuantityInitial × UnitPrice, shown with up to two decimals. For example, 12.5 ×
    /// 340 shows 4250, and 3 × 10.333 = 30.999 shows 31.
    /// </summary>
    public string PriceText => $"{Lot.UnitPriceText} за {Lot.Unit}, всего {Lot.QuantityInitial * Lot.UnitPrice:0.##} ₽";
    /// <summary>
    /// ReceivedText and DimensionsText test only for empty, so whitespace-only values are shown;
    /// the other fields treat whitespace as missing.
    /// </summary>
    public string ReceivedText => !string.IsNullOrEmpty(Lot.ReceivedAt) ? Lot.ReceivedAt! : "—";
    public string SupplierText => string.IsNullOrWhiteSpace(Lot.Supplier) ? "—" : Lot.Supplier!;
    public string BarcodeText => string.IsNullOrWhiteSpace(Lot.Barcode) ? "—" : Lot.Barcode!;
    public string DimensionsText => !string.IsNullOrEmpty(Lot.DimensionsText) ? Lot.DimensionsText! : "—";
    public string NotesText => string.IsNullOrWhiteSpace(Lot.Notes) ? "—" : Lot.Notes!;

    public ICommand IssueCommand { get; }
    public ICommand ReturnCommand { get; }
    public ICommand WriteoffCommand { get; }
    public ICommand AdjustCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand PrintReceiptCommand { get; }
    public event EventHandler? CloseRequested;

    private async Task PrintReceiptAsync()
    {
        // A non-null result is an error text, and it is shown as a warning over the owner window.
        var error = await PrintService.OpenAsync(_apiService, $"lot/{Lot.Id}/receipt", $"Накладная-прихода-{Lot.Id}");
        if (error != null)
            MessageBox.Show(_ownerProvider(), error, "Печать", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void Apply(StockLotDetail lot)
    {
        // The computed texts have no backing fields, so setting Lot alone does not refresh them;
        // the notifications below do that.
        Lot = lot;
        // The collection is refilled in place, so the view stays bound to the same instance.
        Movements.Clear();
        foreach (var m in lot.Movements)
            Movements.Add(m);
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(InfoLine));
        OnPropertyChanged(nameof(PriceText));
        OnPropertyChanged(nameof(ReceivedText));
        OnPropertyChanged(nameof(SupplierText));
        OnPropertyChanged(nameof(BarcodeText));
        OnPropertyChanged(nameof(DimensionsText));
        OnPropertyChanged(nameof(NotesText));
    }

    private void RunMovement(string movementType)
    {
        var win = new StockMovementWindow(_apiService, Lot, movementType) { Owner = _ownerProvider() };
        // A cancelled dialog (false or null) leaves Changed and the data as they were.
        if (win.ShowDialog() != true) return;

        // Changed is set before the reload, so the owner refreshes its list even if the reload
        // fails.
        Changed = true;
        // The reload is started but not awaited, so it continues after this method returns and
        // handles its own errors.
        ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        try
        {
            var fresh = await _apiService.GetStockLotAsync(Lot.Id);
            // A null response keeps the data that is already shown.
            if (fresh != null) Apply(fresh);
        }
        catch (Exception ex)
        {
            // Errors go to the main dialog host, not to the owner window.
            await DialogService.ShowErrorAsync(DialogService.MainIdentifier, ex.Message, "Ошибка");
        }
    }
}
