/*
 * Two view models for stock movements. StockMovementsViewModel loads the movement journal on
 * construction and on refresh, passing 300 to the request and noting in the status when that many
 * came back. It keeps the journal in _all and filters it locally into Movements as the search text
 * changes. It also opens a printable write-off act for a chosen period. StockMovementViewModel
 * backs a dialog that records one movement on a single lot: it adapts its labels to the movement
 * type, validates input, posts the movement, and hands the updated lot back through Saved, while
 * Cancelled lets the host close the dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Converters;

namespace FurnitureCrm.Desktop.ViewModels
{
    public class StockMovementsViewModel : ViewModelBase
    {
        private readonly ApiService _apiService;
        private bool _isLoading;
        /// <summary>
        /// The unfiltered journal from the last successful load; ApplyFilter always works from this
        /// list, so changing the search never contacts the server.
        /// </summary>
        private List<StockMovement> _all = new();
        private ObservableCollection<StockMovement> _movements = new();
        private string _searchText = "";
        /// <summary>
        /// Defaults to the first preset; changing it reloads nothing and is read only when
        /// printing.
        /// </summary>
        private string _writeoffPeriod = Desktop.Services.PeriodPresets.Names[0];
        private string _statusText = "";

        public StockMovementsViewModel(ApiService apiService)
        {
            _apiService = apiService;
            RefreshCommand = new RelayCommand(async _ => await LoadAsync());
            PrintWriteoffCommand = new RelayCommand(async _ => await PrintWriteoffAsync());
            // The load starts here without being awaited; its errors are handled inside LoadAsync.
            _ = LoadAsync();
        }

        public ObservableCollection<StockMovement> Movements
        {
            get => _movements;
            set => SetProperty(ref _movements, value);
        }

        public string SearchText
        {
            get => _searchText;
            set { if (SetProperty(ref _searchText, value)) ApplyFilter(); }
        }

        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
        public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

        public ICommand RefreshCommand { get; }
        public ICommand PrintWriteoffCommand { get; }

        public IReadOnlyList<string> WriteoffPeriods => Desktop.Services.PeriodPresets.Names;

        public string WriteoffPeriod { get => _writeoffPeriod; set => SetProperty(ref _writeoffPeriod, value); }

        /// <summary>Акт списания за выбранный период.</summary>
        private async Task PrintWriteoffAsync()
        {
            // Missing bounds are left out of the query: with both present the path is
            // "writeoff?date_from=…&date_to=…", with one present it has a single parameter, and
            // with none it is plain "writeoff".
            var (from, to) = Desktop.Services.PeriodPresets.Range(_writeoffPeriod);
            string?[] pairs = { from is { } f ? "date_from=" + f : null, to is { } t ? "date_to=" + t : null };
            var query = string.Join("&", pairs.Where(x => x != null));

            // PrintService returns a message to show, or null, which clears the status.
            StatusText = await Desktop.Services.PrintService.OpenAsync(
                _apiService, "writeoff" + (query.Length > 0 ? "?" + query : ""), "Акт-списания") ?? "";
        }

        public async Task LoadAsync()
        {
            try
            {
                IsLoading = true;
                StatusText = "⏳ Загрузка журнала...";
                // Replaces the cached journal; the 300 passed here matches the check in
                // ApplyFilter.
                _all = await _apiService.GetStockMovementsAsync(null, null, null, 300);
                ApplyFilter();
            }
            catch (Exception ex)
            {
                // On failure, the previous _all and Movements remain, and the error is shown in a
                // dialog instead of the status line.
                StatusText = "";
                await Desktop.Services.DialogService.ShowErrorAsync(Desktop.Services.DialogService.MainIdentifier, ex.Message, "Ошибка");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void ApplyFilter()
        {
            // A blank or whitespace-only search shows the whole journal.
            var needle = (SearchText ?? "").Trim();
            IEnumerable<StockMovement> filtered = _all;
            if (needle.Length > 0)
            {
                // Text fields, including the movement type's display text, match
                // case-insensitively in the current culture. The lot matches as "#id", so "#12"
                // also finds lots 120 and 1205.
                filtered = _all.Where(m =>
                    Contains(m.ItemName, needle) || Contains(m.OrderText, needle) ||
                    Contains(m.Note, needle) || Contains(m.CreatedByName, needle) ||
                    Contains(MovementTypeToTextConverter.ToText(m.MovementType), needle) ||
                    $"#{m.LotId}".Contains(needle));
            }
            // Movements is refilled in place, so the bound list keeps the same instance.
            Movements.Clear();
            foreach (var movement in filtered) Movements.Add(movement);
            // The count shown is after filtering; the suffix depends on the unfiltered journal
            // reaching 300.
            StatusText = $"✅ Операций: {Movements.Count}"
                       + (_all.Count >= 300 ? " (показаны последние 300)" : "");
        }

        /// <summary>
        /// A null field never matches.
        /// </summary>
        private static bool Contains(string? source, string needle) =>
            source?.Contains(needle, StringComparison.CurrentCultureIgnoreCase) == true;
    }

    /// <summary>Окно движения: выдача в работу / возврат / списание / корректировка по партии.</summary>
    public class StockMovementViewModel : ViewModelBase
    {
        private readonly ApiService _apiService;
        private readonly StockLot _lot;
        /// <summary>
        /// Title names issue, return and writeoff and treats any other value as an adjustment,
        /// whereas the labels and checks below compare with "adjustment" exactly.
        /// </summary>
        private readonly string _movementType;
        private string _quantityText = "";
        private string _orderIdText;
        private string _note = "";
        private string _errorMessage = "";
        private bool _isSaving;

        public StockMovementViewModel(ApiService apiService, StockLot lot, string movementType)
        {
            _apiService = apiService;
            _lot = lot;
            _movementType = movementType;
            // Prefilled with the lot's own order, so an issue defaults to that order.
            _orderIdText = lot.OrderId?.ToString() ?? "";
            // Save is disabled while a request is running, so a second click cannot post the
            // movement again.
            SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => !IsSaving);
            CancelCommand = new RelayCommand(_ => Cancelled?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>Возвращает актуальную партию (с новым остатком).</summary>
        public event EventHandler<StockLotDetail>? Saved;
        public event EventHandler? Cancelled;

        public string Title => _movementType switch
        {
            "issue" => "Выдача в работу",
            "return" => "Возврат на склад",
            "writeoff" => "Списание в отходы",
            _ => "Корректировка остатка",
        };

        public string LotText => $"Партия #{_lot.Id}: {_lot.ItemName}";
        public string BalanceText => "Сейчас на партии: " + _lot.BalanceText;
        public string Unit => _lot.Unit;

        public string QuantityLabel => _movementType == "adjustment"
            ? "Изменение, " + _lot.Unit + " (+ добавить, − убрать)"
            : "Количество, " + _lot.Unit;

        public bool ShowOrderField => _movementType == "issue";

        public string NoteLabel => _movementType == "adjustment"
            ? "Причина (обязательно)"
            : "Примечание";

        public string QuantityText { get => _quantityText; set => SetProperty(ref _quantityText, value); }
        public string OrderIdText { get => _orderIdText; set => SetProperty(ref _orderIdText, value); }
        public string Note { get => _note; set => SetProperty(ref _note, value); }
        public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }
        public bool IsSaving { get => _isSaving; set => SetProperty(ref _isSaving, value); }

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Checks run in order and stop at the first failure with ErrorMessage set; the request is
        /// sent only when all checks pass.
        /// </summary>
        private async Task SaveAsync()
        {
            ErrorMessage = "";
            // Zero is rejected for every movement type.
            if (!InputParsing.TryParseDecimal(QuantityText, out var quantity) || quantity == 0)
            {
                ErrorMessage = "Укажите количество числом";
                return;
            }
            // Only adjustments may be negative: "-2.5" is accepted as an adjustment but rejected
            // for an issue, a return or a write-off.
            if (_movementType != "adjustment" && quantity < 0)
            {
                ErrorMessage = "Количество должно быть больше нуля";
                return;
            }

            // The order number is read only for issues; other types always send null.
            int? orderId = null;
            if (ShowOrderField)
            {
                if (!InputParsing.TryParseOptionalInt(OrderIdText, out orderId))
                {
                    ErrorMessage = "Номер заказа — целое число";
                    return;
                }
                // A blank order is allowed when the lot already belongs to an order, and orderId
                // then stays null in the request.
                if (orderId == null && _lot.OrderId == null)
                {
                    ErrorMessage = "Укажите заказ, на который выдаётся материал";
                    return;
                }
            }
            if (_movementType == "adjustment" && string.IsNullOrWhiteSpace(Note))
            {
                ErrorMessage = "Укажите причину корректировки";
                return;
            }

            try
            {
                IsSaving = true;
                var updated = await _apiService.AddStockMovementAsync(_lot.Id, new StockMovementCreate
                {
                    MovementType = _movementType,
                    Quantity = quantity,
                    OrderId = orderId,
                    Note = InputParsing.NullIfBlank(Note),
                });
                // Saved fires only with a non-null reply; a null reply leaves the dialog open
                // without a message.
                if (updated != null) Saved?.Invoke(this, updated);
            }
            catch (Exception ex)
            {
                // Errors from the request are shown inline, and the dialog stays open for
                // correction.
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsSaving = false;
            }
        }
    }
}
