/*
 * Report tabs built on a shared base: each subclass sets its Columns, fetches a JSON report from
 * ApiService in FetchAsync and turns its rows into dictionaries keyed by column Key, which the
 * base holds in Rows and writes out as CSV. LoadAsync wraps every fetch with the loading flag,
 * status text and error handling, so subclasses only fill Rows and Summary. The free-stock tab
 * filters by category and the consumption tab by a period preset; both drop a reply when the
 * filter changed while the request was in flight. The consumption tab also keeps its last reply,
 * so switching between per-order and per-material grouping rebuilds the table without a new
 * request.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;
using Microsoft.Win32;

namespace FurnitureCrm.Desktop.ViewModels
{
    /// <summary>Колонка отчёта: заголовок, ключ в строке данных, числовой формат.</summary>
    public class ReportColumn
    {
        /// <summary>
        /// Key must match a dictionary key that the owning view model puts into each row; a row
        /// lacking that key yields null from GetValueOrDefault in Export.
        /// </summary>
        public ReportColumn(string header, string key, string? format = null, bool right = false, bool star = false)
        {
            Header = header;
            Key = key;
            Format = format;
            Right = right;
            Star = star;
        }

        public string Header { get; }
        public string Key { get; }
        /// <summary>"N0"/"N2" — число, выравнивается вправо; null — текст.</summary>
        public string? Format { get; }
        public bool Right { get; }
        public bool Star { get; }
    }

    /// <summary>Общая каркасная логика вкладок отчётов: таблица, сводка, выгрузка в CSV.</summary>
    public abstract class ReportViewModelBase : ViewModelBase
    {
        /// <summary>Служебный ключ строки: 1 — строка подсвечена (отходы), 0 — обычная строка.
        /// Таблицы не отображают (нет колонки с таким ключом) — только для подсветки строк.</summary>
        public const string StateKey = "_state";

        /// <summary>
        /// Shared with subclasses, which make all their server requests through it in FetchAsync.
        /// </summary>
        protected readonly ApiService Api;
        private IReadOnlyList<ReportColumn> _columns = Array.Empty<ReportColumn>();
        private bool _isLoading;
        private string _summary = "";
        private string _status = "";

        protected ReportViewModelBase(ApiService api)
        {
            Api = api;
            // Exceptions from loading are caught inside LoadAsync, so this async lambda does not
            // let them escape the command.
            RefreshCommand = new RelayCommand(async _ => await LoadAsync());
            // Export is enabled only while there are rows; this check is re-run through
            // InvalidateRequerySuggested at the end of LoadAsync.
            ExportCommand = new RelayCommand(_ => Export(), _ => Rows.Count > 0);
        }

        /// <summary>Имя файла выгрузки, без расширения.</summary>
        public abstract string ExportName { get; }

        /// <summary>
        /// Each row maps column keys to values (strings, nullable decimals, or the int state flag);
        /// the same dictionaries serve both display and export.
        /// </summary>
        public ObservableCollection<Dictionary<string, object?>> Rows { get; } = new();

        public IReadOnlyList<ReportColumn> Columns
        {
            get => _columns;
            protected set => SetProperty(ref _columns, value);
        }

        public string Summary { get => _summary; protected set => SetProperty(ref _summary, value); }
        public string Status { get => _status; protected set => SetProperty(ref _status, value); }
        public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }

        public ICommand RefreshCommand { get; }
        public ICommand ExportCommand { get; }

        /// <summary>Загружает данные с сервера по текущим фильтрам и заполняет Rows/Summary/Status.</summary>
        protected abstract Task FetchAsync();

        /// <summary>
        /// Sets the loading flag and status, then awaits FetchAsync. On success the status becomes
        /// a no-data message when Rows is empty, otherwise it is cleared. On failure, rows and
        /// summary are cleared and the exception message is shown, so old data does not stay beside
        /// an error. Filter setters in subclasses call this without awaiting, so calls can overlap;
        /// the subclasses discard replies whose filter has changed.
        /// </summary>
        public async Task LoadAsync()
        {
            IsLoading = true;
            Status = "⏳ Загрузка...";
            try
            {
                await FetchAsync();
                Status = Rows.Count == 0 ? "Нет данных по выбранным условиям." : "";
            }
            catch (Exception ex)
            {
                Rows.Clear();
                Summary = "";
                Status = ex.Message;
            }
            finally
            {
                IsLoading = false;
                // Makes WPF re-query CanExecute so that ExportCommand follows the new row count.
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        protected void SetRows(IEnumerable<Dictionary<string, object?>> rows)
        {
            // Replaces the contents rather than the collection, so bindings to Rows stay attached.
            Rows.Clear();
            foreach (var row in rows) Rows.Add(row);
        }

        private void Export()
        {
            var dialog = new SaveFileDialog
            {
                Title = "Сохранить отчёт",
                Filter = "Таблица CSV (Excel)|*.csv",
                FileName = $"{ExportName}-{DateTime.Now:yyyyMMdd}.csv",
                DefaultExt = ".csv",
            };
            // ShowDialog returns bool?; a cancelled or null result ends the export without
            // changing Status.
            if (dialog.ShowDialog() != true) return;

            try
            {
                // The header row comes from Columns in order, and each data row takes its values
                // in that same column order, so keys without a column, such as StateKey, are not
                // exported. A file error is reported in Status instead of being thrown.
                CsvExporter.Write(dialog.FileName,
                    Columns.Select(c => c.Header).ToList(),
                    Rows.Select(r => (IReadOnlyList<object?>)Columns.Select(c => r.GetValueOrDefault(c.Key)).ToList()));
                Status = "Отчёт сохранён: " + dialog.FileName;
            }
            catch (Exception ex)
            {
                Status = "Не удалось сохранить файл: " + ex.Message;
            }
        }

        // ---------- разбор JSON сводных отчётов ----------

        protected static string Str(JsonElement e, string key) =>
            e.TryGetProperty(key, out var v) && v.ValueKind != JsonValueKind.Null
                ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString())
                : "";

        /// <summary>
        /// Only JSON numbers count: a missing key, a null, or a number sent as a string such as
        /// "12.5" gives null, which callers replace with 0 where a total is needed.
        /// </summary>
        protected static decimal? Dec(JsonElement e, string key) =>
            e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;

        /// <summary>
        /// Same rule as Dec, but reads an Int32; used for the order count in the consumption
        /// summary.
        /// </summary>
        protected static int? Int(JsonElement e, string key) =>
            e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;

        /// <summary>
        /// Parses the text returned by Str (empty for a missing or null key) with the invariant
        /// culture and keeps only the date part. Unparsable or empty text gives null.
        /// </summary>
        protected static DateTime? Day(JsonElement e, string key) =>
            DateTime.TryParse(Str(e, key), System.Globalization.CultureInfo.InvariantCulture, out var d) ? d.Date : null;

        /// <summary>
        /// N2 follows the current culture; any non-breaking space it uses as a group separator is
        /// replaced by an ordinary space. Under a culture that groups with non-breaking spaces and
        /// uses a decimal comma, 1234.5 becomes "1 234,50 ₽" with a plain space.
        /// </summary>
        protected static string Money(decimal value) => $"{value:N2} ₽".Replace('\u00A0', ' ');
    }

    // ---------- ОСТАТКИ ----------

    /// <summary>Свободные остатки склада и купленное под заказы по позициям.</summary>
    public class FreeStockReportViewModel : ReportViewModelBase
    {
        /// <summary>
        /// Sentinel entry with Id 0 meaning no category filter; it stays first in Categories and is
        /// used whenever Category is set to null.
        /// </summary>
        private static readonly StockCategory AllCategories = new() { Id = 0, Name = "Все категории" };
        private StockCategory _category = AllCategories;

        public FreeStockReportViewModel(ApiService api) : base(api)
        {
            // These keys must match the dictionary keys that FetchAsync fills below.
            Columns = new[]
            {
                new ReportColumn("Категория", "category"),
                new ReportColumn("Позиция", "item", star: true),
                new ReportColumn("Ед.", "unit"),
                new ReportColumn("Свободно", "free_qty", "N2", right: true),
                new ReportColumn("Партий", "free_lots", "N0", right: true),
                new ReportColumn("Ср. цена, ₽", "avg_price", "N2", right: true),
                new ReportColumn("Стоимость, ₽", "free_value", "N2", right: true),
                new ReportColumn("Под заказы", "reserved_qty", "N2", right: true),
                new ReportColumn("Под заказы, ₽", "reserved_value", "N2", right: true),
            };
        }

        public override string ExportName => "sklad-ostatki";

        public ObservableCollection<StockCategory> Categories { get; } = new() { AllCategories };

        public StockCategory Category
        {
            get => _category;
            // Null maps to the sentinel. Only a real change triggers a reload, and that reload is
            // not awaited.
            set { if (SetProperty(ref _category, value ?? AllCategories)) _ = LoadAsync(); }
        }

        protected override async Task FetchAsync()
        {
            // A count of 1 means only the sentinel is present, so categories are fetched on the
            // first load; if the server returns none, the fetch repeats on every load.
            if (Categories.Count == 1)
                foreach (var c in await Api.GetStockCategoriesAsync(false))
                    Categories.Add(c);

            // The selection is captured before the await, so the reply can be checked against the
            // current selection afterwards.
            var category = Category;
            // The sentinel's Id 0 sends category_id with a null value instead of a number.
            var report = await Api.GetStockReportAsync("free-stock",
                new[] { new KeyValuePair<string, string?>("category_id", category.Id == 0 ? null : category.Id.ToString()) });
            // The reply for a category that is no longer chosen is dropped.
            if (category != Category) return;

            // Every free-stock row has state 0, so nothing on this tab is highlighted.
            SetRows(report.GetProperty("rows").EnumerateArray().Select(r => new Dictionary<string, object?>
            {
                ["category"] = Str(r, "category_name"),
                ["item"] = Str(r, "item_name"),
                ["unit"] = Str(r, "unit"),
                ["free_qty"] = Dec(r, "free_quantity"),
                ["free_lots"] = Dec(r, "free_lots"),
                ["avg_price"] = Dec(r, "free_avg_price"),
                ["free_value"] = Dec(r, "free_value"),
                ["reserved_qty"] = Dec(r, "reserved_quantity"),
                ["reserved_value"] = Dec(r, "reserved_value"),
                [StateKey] = 0,
            }));

            // Totals come from the server's totals object rather than being summed from Rows, and
            // missing values count as 0. For example, free 1000 and reserved 250.5 give an overall
            // figure of 1250.5.
            var totals = report.GetProperty("totals");
            var freeValue = Dec(totals, "free_value") ?? 0m;
            var reservedValue = Dec(totals, "reserved_value") ?? 0m;
            Summary = $"Позиций: {Rows.Count} · свободный склад: {Money(freeValue)} · куплено под заказы: {Money(reservedValue)} · всего: {Money(freeValue + reservedValue)}";
        }
    }

    // ---------- РАСХОД ----------

    /// <summary>Расход материала по заказам и по материалам за период.</summary>
    public class ConsumptionReportViewModel : ReportViewModelBase
    {
        private bool _byOrders = true;
        /// <summary>
        /// The first preset is the default period.
        /// </summary>
        private string _period = PeriodPresets.Names[0];
        /// <summary>
        /// The last accepted reply, reused by ByOrders to regroup without a request. It is null
        /// before the first success and while a load is in flight or has failed.
        /// </summary>
        private JsonElement? _last;

        /// <summary>
        /// Columns must exist before any load, so the constructor applies them for the default
        /// per-order grouping.
        /// </summary>
        public ConsumptionReportViewModel(ApiService api) : base(api) => ApplyColumns();

        public override string ExportName => _byOrders ? "sklad-rashod-po-zakazam" : "sklad-rashod-po-materialam";
        public IReadOnlyList<string> Periods => PeriodPresets.Names;

        /// <summary>Метка периода; смена — перезагрузка.</summary>
        public string Period
        {
            get => _period;
            // Only an actual change triggers a reload, and that reload is not awaited.
            set { if (SetProperty(ref _period, value)) _ = LoadAsync(); }
        }

        public bool ByOrders
        {
            get => _byOrders;
            set
            {
                // The order matters: ByItems is notified, the columns are switched, and then the
                // rows are rebuilt from the cached reply so that Rows matches the new Columns.
                // When there is no cached reply, Rows is left as it is.
                if (!SetProperty(ref _byOrders, value)) return;
                OnPropertyChanged(nameof(ByItems));
                ApplyColumns();
                if (_last.HasValue) Fill(_last.Value);
            }
        }

        /// <summary>
        /// Mirror of ByOrders for a second toggle; setting it goes through ByOrders, so
        /// notifications and regrouping happen once.
        /// </summary>
        public bool ByItems { get => !_byOrders; set => ByOrders = !value; }

        /// <summary>
        /// Each grouping has its own key set, and Fill must produce exactly these keys for the
        /// active grouping.
        /// </summary>
        private void ApplyColumns()
        {
            Columns = _byOrders
                ? new[]
                {
                    new ReportColumn("Заказ №", "order", "N0", right: true),
                    new ReportColumn("Клиент", "client", star: true),
                    new ReportColumn("Статус заказа", "status"),
                    new ReportColumn("Позиций", "positions", "N0", right: true),
                    new ReportColumn("Использовано, ₽", "used", "N2", right: true),
                    new ReportColumn("Отходы, ₽", "waste", "N2", right: true),
                    new ReportColumn("Итого, ₽", "total", "N2", right: true),
                }
                : new[]
                {
                    new ReportColumn("Категория", "category"),
                    new ReportColumn("Материал", "item", star: true),
                    new ReportColumn("Ед.", "unit"),
                    new ReportColumn("Использовано", "used_qty", "N2", right: true),
                    new ReportColumn("Отходы", "waste_qty", "N2", right: true),
                    new ReportColumn("Заказов", "orders", "N0", right: true),
                    new ReportColumn("Стоимость, ₽", "cost", "N2", right: true),
                };
        }

        protected override async Task FetchAsync()
        {
            // The period is captured for the staleness check after the await.
            var period = _period;
            // Dropped first, so a failed load leaves no older reply for a grouping switch.
            _last = null;
            // Either bound of the range may be null and is then passed as a null parameter value.
            var (from, to) = PeriodPresets.Range(period);
            var report = await Api.GetStockReportAsync("consumption",
                new[] { new KeyValuePair<string, string?>("date_from", from), new KeyValuePair<string, string?>("date_to", to) });
            // The reply for a period that is no longer chosen is dropped.
            if (period != _period) return;
            _last = report;
            Fill(report);
        }

        /// <summary>
        /// Builds rows for the active grouping from by_order or by_item, then the summary from
        /// totals. It sets Status itself because ByOrders calls it outside LoadAsync.
        /// </summary>
        private void Fill(JsonElement report)
        {
            // Known status codes get display names; any other code is shown as received.
            var statusNames = new Dictionary<string, string>
            {
                ["new"] = "Новый", ["in_progress"] = "В работе",
                ["ready"] = "Готов", ["completed"] = "Завершён",
            };
            if (_byOrders)
            {
                var by = report.GetProperty("by_order");
                SetRows(by.EnumerateArray().Select(r =>
                {
                    var status = Str(r, "order_status");
                    // A row is flagged with state 1 when its waste cost is above zero, and a
                    // missing waste cost counts as 0: an absent or 0 value gives 0, while 15.20
                    // gives 1. The order id is read with Dec, so it is a decimal shown with N0.
                    return new Dictionary<string, object?>
                    {
                        ["order"] = Dec(r, "order_id"),
                        ["client"] = Str(r, "client_name"),
                        ["status"] = statusNames.GetValueOrDefault(status, status),
                        ["positions"] = Dec(r, "positions"),
                        ["used"] = Dec(r, "used_cost"),
                        ["waste"] = Dec(r, "waste_cost"),
                        ["total"] = Dec(r, "total_cost"),
                        [StateKey] = (Dec(r, "waste_cost") ?? 0m) > 0 ? 1 : 0,
                    };
                }));
            }
            else
            {
                var by = report.GetProperty("by_item");
                SetRows(by.EnumerateArray().Select(r => new Dictionary<string, object?>
                {
                    ["category"] = Str(r, "category_name"),
                    ["item"] = Str(r, "item_name"),
                    ["unit"] = Str(r, "unit"),
                    ["used_qty"] = Dec(r, "used_quantity"),
                    ["waste_qty"] = Dec(r, "waste_quantity"),
                    ["orders"] = Dec(r, "orders_count"),
                    ["cost"] = Dec(r, "cost"),
                    [StateKey] = 0,
                }));
            }
            var totals = report.GetProperty("totals");
            // The order count is an int?, so a missing value prints as nothing, while the money
            // totals default to 0.
            Summary = $"Заказов: {Int(totals, "orders")} · использовано: {Money(Dec(totals, "used_cost") ?? 0m)} · "
                      + $"отходы: {Money(Dec(totals, "waste_cost") ?? 0m)} · итого: {Money(Dec(totals, "total_cost") ?? 0m)}";
            // Repeats the empty-table status, because regrouping through ByOrders does not pass
            // through LoadAsync.
            Status = Rows.Count == 0 ? "Нет данных по выбранным условиям." : "";
        }
    }
}
