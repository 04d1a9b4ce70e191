/*
 * Fetches the workload insight once and spreads it over two charts and two report tables: stacked
 * task counts per department, open tasks for up to ten masters, overdue orders and orders due
 * soon. Both tables get LoadAsync as their reload callback, so reloading either one refreshes
 * everything. Status shows a loading marker, is cleared on success and holds the exception message
 * on failure. Counts are mostly read through IntOrZero, so a missing or non-numeric count shows as
 * 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using FurnitureCrm.Core.Services;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;

namespace FurnitureCrm.Desktop.ViewModels;

public class WorkloadAnalyticsViewModel : ViewModelBase
{
    private readonly ApiService _api;
    /// <summary>
    /// Empty arrays rather than null, so bound charts have something to render before the first
    /// load.
    /// </summary>
    private ISeries[] _deptSeries = [];
    private Axis[] _deptAxes = [];
    private ISeries[] _masterSeries = [];
    private Axis[] _masterAxes = [];
    private string _status = "";
    private string _summary = "";

    public Axis[] CountAxes { get; } = ChartKit.CountAxis();
    public SolidColorPaint TextPaint { get; } = ChartKit.Text(ChartKit.Dark);

    public WorkloadAnalyticsViewModel(ApiService api)
    {
        _api = api;
        // Both tables share this callback, so a reload from either table also rebuilds the charts
        // and the other table.
        Overdue = new ReportTable(api, "analitika-prosrochennye", LoadAsync);
        Hot = new ReportTable(api, "analitika-goryashchie", LoadAsync);
    }

    public ReportTable Overdue { get; }
    public ReportTable Hot { get; }

    public ISeries[] DeptSeries { get => _deptSeries; private set => SetProperty(ref _deptSeries, value); }
    public Axis[] DeptAxes { get => _deptAxes; private set => SetProperty(ref _deptAxes, value); }
    public ISeries[] MasterSeries { get => _masterSeries; private set => SetProperty(ref _masterSeries, value); }
    public Axis[] MasterAxes { get => _masterAxes; private set => SetProperty(ref _masterAxes, value); }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string Summary { get => _summary; private set => SetProperty(ref _summary, value); }

    public async Task LoadAsync()
    {
        // Any exception below, including a missing JSON property, replaces this with its message.
        // Properties assigned before the failure keep their new values, and later ones keep their
        // old values.
        Status = "⏳ Загрузка...";
        try
        {
            var d = await _api.GetInsightAsync("workload");
            var depts = d.GetProperty("departments").EnumerateArray().ToList();
            var masters = d.GetProperty("masters").EnumerateArray().ToList();

            // The labels and all three series are projected from the same depts list, so the nth
            // label lines up with the nth value of each stack.
            DeptAxes = ChartKit.LabelAxis(depts.Select(x => x.GetProperty("department_name").GetString() ?? ""));
            DeptSeries =
            [
                new StackedColumnSeries<double>
                {
                    Name = "В работе",
                    Values = depts.Select(x => (double)IntOrZero(x, "in_progress")).ToArray(),
                    Fill = ChartKit.Fill(ChartKit.Green), MaxBarWidth = 60,
                },
                new StackedColumnSeries<double>
                {
                    Name = "Ожидают",
                    Values = depts.Select(x => (double)IntOrZero(x, "pending")).ToArray(),
                    Fill = ChartKit.Fill(ChartKit.Blue), MaxBarWidth = 60,
                },
                new StackedColumnSeries<double>
                {
                    Name = "Проблемы",
                    Values = depts.Select(x => (double)IntOrZero(x, "problems")).ToArray(),
                    Fill = ChartKit.Fill(ChartKit.Red), MaxBarWidth = 60,
                },
            ];

            // Takes the first ten masters in the order the reply lists them.
            var mastersTop = masters.Take(10).ToList();
            // The names and values are reversed here, and the axis is built with reverse: true.
            // This keeps the tooltip's lookup into masterNames pointing at the same master as the
            // bar's label.
            var masterNames = mastersTop.Select(m => m.GetProperty("name").GetString() ?? "").Reverse().ToArray();
            MasterAxes = ChartKit.LabelAxis(mastersTop.Select(m => m.GetProperty("name").GetString() ?? ""), reverse: true);
            MasterSeries =
            [
                new RowSeries<double>
                {
                    Name = "Открытых заданий",
                    Values = mastersTop.Select(m => (double)IntOrZero(m, "open_tasks")).Reverse().ToArray(),
                    Fill = ChartKit.Fill(ChartKit.Blue), MaxBarWidth = 22,
                    XToolTipLabelFormatter = p => StaffAnalyticsViewModel.RowName(masterNames, p),
                    YToolTipLabelFormatter = p => $"{p.Coordinate.PrimaryValue:0}",
                },
            ];

            // Shared by both tables; the overdue flag picks the late value, the note and the
            // state. Overdue rows get state 2, or 1 when all tasks are done, and due-soon rows
            // always get 1. For a due-soon order with days_left 3 and 2 of 5 tasks done, tasks
            // reads "2 из 5" and the note gives 3 days left. When all tasks are done, the note
            // suggests closing the order instead.
            static Dictionary<string, object?> BuildRow(JsonElement r, bool overdue)
            {
                bool allDone = r.GetProperty("all_tasks_done").GetBoolean();
                string status = r.GetProperty("status").GetString() ?? "";
                // An unparseable or null deadline becomes null, and the time part is dropped.
                DateTime? deadline = DateTime.TryParse(r.GetProperty("deadline").GetString(),
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed)
                    ? parsed.Date : null;
                return new Dictionary<string, object?>
                {
                    ["id"] = r.GetProperty("id").GetDecimal(),
                    ["client"] = r.TryGetProperty("client_name", out var cn) && cn.ValueKind == JsonValueKind.String ? cn.GetString() : "",
                    ["deadline"] = deadline,
                    ["late"] = overdue ? r.GetProperty("days_overdue").GetDecimal() : null,
                    ["status"] = StatusNames.GetValueOrDefault(status, status),
                    ["tasks"] = $"{IntOrZero(r, "tasks_done")} из {IntOrZero(r, "tasks_total")}",
                    ["manager"] = r.TryGetProperty("manager_name", out var mn) && mn.ValueKind == JsonValueKind.String ? mn.GetString() : "",
                    ["note"] = allDone ? "все задания выполнены — закрыть заказ?"
                               : overdue ? "" : $"осталось дней: {r.GetProperty("days_left").GetInt32()}",
                    [ReportViewModelBase.StateKey] = overdue ? (allDone ? 1 : 2) : 1,
                };
            }

            // One column set serves both tables. In the due-soon table the late column stays empty
            // because BuildRow sets it to null there.
            var columns = new[]
            {
                new ReportColumn("Заказ №", "id", "N0", right: true),
                new ReportColumn("Клиент", "client", star: true),
                new ReportColumn("Срок сдачи", "deadline", "dd.MM.yyyy"),
                new ReportColumn("Просрочка, дн.", "late", "N0", right: true),
                new ReportColumn("Статус", "status"),
                new ReportColumn("Заданий", "tasks"),
                new ReportColumn("Менеджер", "manager"),
                new ReportColumn("Заметка", "note"),
            };

            var t = d.GetProperty("totals");
            // The caption counts come from the totals object, not from counting the row arrays.
            Overdue.Fill(columns, d.GetProperty("overdue").EnumerateArray().Select(r => BuildRow(r, true)),
                $"Просрочено заказов: {IntOrZero(t, "overdue")}, из них все задания выполнены (нужно закрыть): {IntOrZero(t, "overdue_ready_to_close")}");

            Hot.Fill(columns, d.GetProperty("hot").EnumerateArray().Select(r => BuildRow(r, false)),
                $"Срок сдачи в ближайшие дни: {IntOrZero(t, "hot")}");

            Summary = $"Открытых заданий (в работе + ожидают + проблемы): {IntOrZero(t, "open_tasks")}";
            Status = "";
        }
        catch (System.Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Maps API status codes to display names; BuildRow shows an unknown code unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> StatusNames = new()
    {
        ["new"] = "Новый", ["in_progress"] = "В работе", ["ready"] = "Готов", ["completed"] = "Завершён",
    };

    /// <summary>
    /// Returns 0 when the key is absent or its value is not a number. A number that is not a whole
    /// Int32 still makes GetInt32 throw.
    /// </summary>
    internal static int IntOrZero(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
}
