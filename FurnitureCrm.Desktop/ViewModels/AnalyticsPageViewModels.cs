/*
 * Two view models fetch analytics JSON through ApiService and turn it into chart series, axes and
 * report-table rows. The monthly model asks for twelve months, draws three column series and a
 * result line, and fills one table from the same rows. The staff model asks for a date range,
 * draws the first ten masters of the reply as horizontal bars, and fills a masters table and a
 * managers table. It remembers the last range so that the tables' reload callbacks repeat it. Both
 * models show a loading text in Status, clear it on success and show the exception message on any
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using FurnitureCrm.Core.Services;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;

namespace FurnitureCrm.Desktop.ViewModels;

/// <summary>по месяцам: выручка, оплачено, расходы и оценочный результат, ниже таблица.</summary>
public class MonthlyAnalyticsViewModel : ViewModelBase
{
    private readonly ApiService _api;
    private ISeries[] _series = Array.Empty<ISeries>();
    private Axis[] _xAxes = Array.Empty<Axis>();
    /// <summary>
    /// Unlike XAxes, this axis is set once and never replaced, so it needs no change notification.
    /// </summary>
    public Axis[] YAxes { get; } = ChartKit.MoneyAxis();
    private string _status = "";

    public MonthlyAnalyticsViewModel(ApiService api)
    {
        _api = api;
        // The table receives LoadAsync itself as its callback, so any call it makes through it
        // repeats the whole twelve-month request and rebuilds both the chart and the table.
        Table = new ReportTable(api, "analitika-po-mesyacam", LoadAsync);
    }

    public ReportTable Table { get; }
    public ISeries[] Series { get => _series; private set => SetProperty(ref _series, value); }
    public Axis[] XAxes { get => _xAxes; private set => SetProperty(ref _xAxes, value); }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public SolidColorPaint TextPaint { get; } = ChartKit.Text(ChartKit.Dark);

    /// <summary>
    /// All four series share this tooltip formatter, which shows the point's primary (vertical)
    /// value as money.
    /// </summary>
    private static string MoneyTip(ChartPoint p) =>
        ChartKit.Money(p.Coordinate.PrimaryValue);

    /// <summary>
    /// Appends a day so that a "yyyy-MM" string parses with the invariant culture, then formats it
    /// as a Russian abbreviated month with a two-digit year. Any other shape throws
    /// FormatException, which the catch in LoadAsync turns into Status.
    /// </summary>
    private static string MonthLabel(string yyyyMm) =>
        DateTime.ParseExact(yyyyMm + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                .ToString("MMM yy", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));

    public async Task LoadAsync()
    {
        Status = "⏳ Загрузка...";
        try
        {
            var json = await _api.GetInsightAsync("monthly",
                new[] { new KeyValuePair<string, string>("months", "12") });
            // Row order is shared by the axis labels and every Values array, so index i in each
            // series belongs to label i.
            var rows = json.GetProperty("rows").EnumerateArray().ToList();

            XAxes = ChartKit.LabelAxis(rows.Select(r => MonthLabel(r.GetProperty("month").GetString()!)), false);

            // A row that lacks a property throws from GetProperty and ends in the catch, and by
            // then XAxes may already hold the new labels.
            Series =
            [
                new ColumnSeries<double>
                {
                    Name = "Выручка",
                    Values = rows.Select(r => r.GetProperty("revenue").GetDouble()).ToArray(),
                    Fill = ChartKit.Fill(ChartKit.Blue),
                    MaxBarWidth = 34, YToolTipLabelFormatter = MoneyTip
                },
                new ColumnSeries<double>
                {
                    Name = "Оплачено",
                    Values = rows.Select(r => r.GetProperty("paid").GetDouble()).ToArray(),
                    Fill = ChartKit.Fill(ChartKit.Green),
                    MaxBarWidth = 34, YToolTipLabelFormatter = MoneyTip
                },
                new ColumnSeries<double>
                {
                    Name = "Расходы",
                    Values = rows.Select(r => r.GetProperty("expenses").GetDouble()).ToArray(),
                    Fill = ChartKit.Fill(ChartKit.Orange),
                    MaxBarWidth = 34, YToolTipLabelFormatter = MoneyTip
                },
                new LineSeries<double>
                {
                    Name = "Результат (оценка)",
                    Values = rows.Select(r => r.GetProperty("result").GetDouble()).ToArray(),
                    Fill = null,
                    Stroke = ChartKit.Line(ChartKit.Dark, 3f),
                    GeometrySize = 9,
                    GeometryStroke = ChartKit.Line(ChartKit.Dark, 3f),
                    GeometryFill = ChartKit.Fill("#FFFFFF"),
                    LineSmoothness = 0, YToolTipLabelFormatter = MoneyTip
                }
            ];

            // Column keys must match the dictionary keys below. The state flag is 2 when result is
            // below zero and 0 otherwise, so a result of -5000 gives 2. The summary line is read
            // from the separate "totals" object rather than summed from the rows.
            Table.Fill(new[]
                {
                    new ReportColumn("Месяц", "month"),
                    new ReportColumn("Заказов", "orders", "N0", true),
                    new ReportColumn("Выручка, ₽", "revenue", "N0", true),
                    new ReportColumn("Оплачено, ₽", "paid", "N0", true),
                    new ReportColumn("Работы, ₽", "works", "N0", true),
                    new ReportColumn("Материалы, ₽", "materials", "N0", true),
                    new ReportColumn("Прочее, ₽", "other", "N0", true),
                    new ReportColumn("Результат, ₽", "result", "N0", true)
                },
                rows.Select(r => new Dictionary<string, object?>
                {
                    ["month"] = MonthLabel(r.GetProperty("month").GetString()!),
                    ["orders"] = r.GetProperty("orders_count").GetDecimal(),
                    ["revenue"] = r.GetProperty("revenue").GetDecimal(),
                    ["paid"] = r.GetProperty("paid").GetDecimal(),
                    ["works"] = r.GetProperty("works").GetDecimal(),
                    ["materials"] = r.GetProperty("materials").GetDecimal(),
                    ["other"] = r.GetProperty("other").GetDecimal(),
                    ["result"] = r.GetProperty("result").GetDecimal(),
                    [ReportViewModelBase.StateKey] = r.GetProperty("result").GetDecimal() < 0 ? 2 : 0
                }),
                $"За 12 месяцев: заказов {json.GetProperty("totals").GetProperty("orders_count").GetInt32()} · выручка {json.GetProperty("totals").GetProperty("revenue").GetDouble():N0} ₽ · " +
                $"оплачено {json.GetProperty("totals").GetProperty("paid").GetDouble():N0} ₽ · " +
                $"расходы {json.GetProperty("totals").GetProperty("expenses").GetDouble():N0} ₽ · " +
                $"оценочный результат {json.GetProperty("totals").GetProperty("result").GetDouble():N0} ₽");
            // Cleared only after the chart and the table have both been filled.
            Status = "";
        }
        catch (Exception ex) { Status = ex.Message; }
    }
}

/// <summary>по сотрудникам: топ мастеров по заработку и таблица менеджеров.</summary>
public class StaffAnalyticsViewModel : ViewModelBase
{
    private readonly ApiService _api;
    /// <summary>
    /// Last requested range, read by the tables' reload callbacks and by the stale-reply check in
    /// LoadAsync.
    /// </summary>
    private string? _from, _to;
    private ISeries[] _series = Array.Empty<ISeries>();
    private Axis[] _yAxes = Array.Empty<Axis>();
    /// <summary>
    /// Starts as the default money axis and is replaced after each load by one scaled to the
    /// largest earnings value.
    /// </summary>
    private Axis[] _xAxes = ChartKit.MoneyAxis();
    private string _status = "";

    public SolidColorPaint TextPaint { get; } = ChartKit.Text(ChartKit.Dark);

    public StaffAnalyticsViewModel(ApiService api)
    {
        _api = api;
        // The lambdas read the fields when they run, so a reload uses the latest range, not the
        // one current at construction.
        Masters = new ReportTable(api, "analitika-mastera", () => LoadAsync(_from, _to));
        Managers = new ReportTable(api, "analitika-menedzhery", () => LoadAsync(_from, _to));
    }

    public ReportTable Masters { get; }
    public ReportTable Managers { get; }
    public ISeries[] Series { get => _series; private set => SetProperty(ref _series, value); }
    public Axis[] YAxes { get => _yAxes; private set => SetProperty(ref _yAxes, value); }
    public Axis[] XAxes { get => _xAxes; private set => SetProperty(ref _xAxes, value); }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    /// <summary>
    /// SecondaryValue is the bar's row index. Rounding guards against fractional values, and an
    /// index outside the array yields an empty label. For example, 2.0 gives names[2].
    /// </summary>
    internal static string RowName(string[] names, ChartPoint p)
    {
        var i = (int)Math.Round(p.Coordinate.SecondaryValue);
        return i >= 0 && i < names.Length ? names[i] : "";
    }

    public async Task LoadAsync(string? from, string? to)
    {
        // Stored before the await so that a later call overwrites them, which is what lets the
        // check after the await recognise an outdated reply.
        _from = from; _to = to;
        Status = "⏳ Загрузка...";
        try
        {
            var json = await _api.GetInsightAsync("staff",
                new[]
                {
                    new KeyValuePair<string, string>("date_from", from!),
                    new KeyValuePair<string, string>("date_to", to!)
                });
            // The reply for a period that is no longer chosen is dropped.
            if (from != _from || to != _to) return;
            var masters = json.GetProperty("masters").EnumerateArray().ToList();
            var managers = json.GetProperty("managers").EnumerateArray().ToList();
            // Takes the first ten entries in reply order, or fewer if the reply is shorter; the
            // code does not sort them.
            var top = masters.Take(10).ToList();
            // Values are reversed in the same way, so tooltip names line up with bars. With
            // masters A, B, C both arrays become C, B, A, and index 2 gives A.
            var names = top.Select(m => m.GetProperty("name").GetString() ?? "")
                           .Reverse().ToArray();   // горизонтальные столбцы — лучший сверху
            YAxes = ChartKit.LabelAxis(top.Select(m => m.GetProperty("name").GetString() ?? ""), true);
            // DefaultIfEmpty(0) keeps Max from throwing when there are no masters, so the axis is
            // scaled for a maximum of 0.
            XAxes = ChartKit.MoneyAxisFor(top.Select(m => m.GetProperty("earned").GetDouble()).DefaultIfEmpty(0).Max());

            Series =
            [
                new RowSeries<double>
                {
                    Name = "Заработок",
                    Values = top.Select(m => m.GetProperty("earned").GetDouble()).Reverse().ToArray(),
                    Fill = ChartKit.Fill(ChartKit.Blue),
                    MaxBarWidth = 26,
                    XToolTipLabelFormatter = p => RowName(names, p),
                    YToolTipLabelFormatter = p => ChartKit.Money(p.Coordinate.PrimaryValue)
                }
            ];

            // The table lists every master, not only the ten that are charted.
            Masters.Fill(
                new[]
                {
                    new ReportColumn("Мастер", "name", null, false, true),
                    new ReportColumn("Цех", "dept"),
                    new ReportColumn("Заданий", "tasks", "N0", true),
                    new ReportColumn("Заказов", "orders", "N0", true),
                    new ReportColumn("Заработок, ₽", "earned", "N0", true),
                    new ReportColumn("Ср. срок, дн.", "days", "N1", true)
                },
                masters.Select(m => new Dictionary<string, object?>
                {
                    ["name"] = m.GetProperty("name").GetString(),
                    ["dept"] = FurnitureCrm.Desktop.Services.DepartmentCatalog.Instance.NameOf(
                        m.TryGetProperty("department", out var d) && d.ValueKind == JsonValueKind.String
                            ? d.GetString() : ""),
                    ["tasks"] = m.GetProperty("tasks_completed").GetDecimal(),
                    ["orders"] = m.GetProperty("orders_count").GetDecimal(),
                    ["earned"] = m.GetProperty("earned").GetDecimal(),
                    ["days"] = m.TryGetProperty("avg_days", out var a) && a.ValueKind == JsonValueKind.Number
                        ? a.GetDecimal() : (decimal?)null,
                    [ReportViewModelBase.StateKey] = 0
                }),
                $"Выполнено заданий: {json.GetProperty("totals").GetProperty("tasks_completed").GetInt32()} · " +
                $"заработок цехов: {json.GetProperty("totals").GetProperty("earned").GetDouble():N0} ₽");

            // The managers summary shows only the number of rows.
            Managers.Fill(
                new[]
                {
                    new ReportColumn("Менеджер", "name", null, false, true),
                    new ReportColumn("Заказов", "orders", "N0", true),
                    new ReportColumn("Выручка, ₽", "revenue", "N0", true),
                    new ReportColumn("Оплачено, ₽", "paid", "N0", true),
                    new ReportColumn("Средний чек, ₽", "avg", "N0", true)
                },
                managers.Select(m => new Dictionary<string, object?>
                {
                    ["name"] = m.GetProperty("name").GetString(),
                    ["orders"] = m.GetProperty("orders_count").GetDecimal(),
                    ["revenue"] = m.GetProperty("revenue").GetDecimal(),
                    ["paid"] = m.GetProperty("paid").GetDecimal(),
                    ["avg"] = m.GetProperty("avg_check").GetDecimal(),
                    [ReportViewModelBase.StateKey] = 0
                }), $"Менеджеров: {managers.Count}");

            // The no-data text appears only when both lists are empty; otherwise Status is
            // cleared.
            Status = masters.Count == 0 && managers.Count == 0 ? "За выбранный период нет данных." : "";
        }
        catch (Exception ex) { Status = ex.Message; }
    }
}
