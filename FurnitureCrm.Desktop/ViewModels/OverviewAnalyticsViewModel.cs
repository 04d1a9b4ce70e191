/*
 * Builds the overview analytics screen from one "overview" insight request: LoadAsync sends the
 * chosen range plus a previous range from PeriodPresets, then turns the JSON into eight metric
 * cards, a comparison caption, a current-work snapshot, an expense pie and a warning. All output
 * goes through bindable properties, and Status shows progress or the error text. Results of a load
 * are dropped when IsLatestLoad rejects its token from StartLoad.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;

namespace FurnitureCrm.Desktop.ViewModels;

public class OverviewAnalyticsViewModel : ViewModelBase
{
    /// <summary>
    /// Source of the "overview" insight JSON; it is set once in the constructor.
    /// </summary>
    private readonly ApiService _api;

    /// <summary>
    /// Cleared and refilled with the same eight cards, in a fixed order, on each load that passes
    /// the IsLatestLoad check.
    /// </summary>
    public ObservableCollection<MetricCard> Cards { get; } = new();
    public SolidColorPaint TextPaint { get; } = ChartKit.Text(ChartKit.Dark);

    public OverviewAnalyticsViewModel(ApiService api) => _api = api;

    private string _snapshot = "", _compare = "", _warning = "", _status = "";
    public string Snapshot { get => _snapshot; private set => SetProperty(ref _snapshot, value); }
    public string Compare { get => _compare; private set => SetProperty(ref _compare, value); }
    public string Warning { get => _warning; private set => SetProperty(ref _warning, value); }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    private ISeries[] _expenseSeries = Array.Empty<ISeries>();
    public ISeries[] ExpenseSeries { get => _expenseSeries; private set => SetProperty(ref _expenseSeries, value); }
    private bool _hasExpenses;
    public bool HasExpenses { get => _hasExpenses; private set => SetProperty(ref _hasExpenses, value); }

    public string Definitions =>
        "Как считается: заказ относится к периоду по дате принятия (любой статус); "
        + "выручка — сумма заказов по их цене, а если итоговой суммы нет — по предварительной оценке; "
        + "оплачено — по отметкам «предоплата/остаток оплачены»; ещё не оплачено — выручка минус оплачено; "
        + "работы — стоимость заданий, выполненных в период (по дате выполнения), по существующим заказам; "
        + "закупки материалов и прочие расходы — из «Финансов» и приёмки на склад. «Оценочный результат» = "
        + "выручка − работы − закупки − прочие расходы: это грубая оценка, материалы заказов до склада и "
        + "невнесённые расходы в нём не учтены. Сравнение — с тем же отрезком предыдущего месяца/квартала/года. "
        + "Блок «Сейчас в работе» от периода не зависит: это текущее состояние.";

    /// <summary>
    /// Formats with grouping and no decimals in the current culture, then swaps non-breaking group
    /// spaces for ordinary ones, e.g. 1234567 becomes "1 234 567 ₽" where the group separator is a
    /// non-breaking space.
    /// </summary>
    private static string Rub(double v) => v.ToString("N0", CultureInfo.CurrentCulture).Replace('\u00A0', ' ') + " ₽";

    public async Task LoadAsync(string from, string to, string periodName)
    {
        var load = StartLoad();
        Status = "⏳ Загрузка...";
        try
        {
            // May be null; the prev_from and prev_to parameters are then sent with null values.
            var prev = PeriodPresets.PreviousRange(periodName);
            var data = await _api.GetInsightAsync("overview", new[]
            {
                new KeyValuePair<string, string>("date_from", from),
                new KeyValuePair<string, string>("date_to", to),
                new KeyValuePair<string, string>("prev_from", prev?.Item1),
                new KeyValuePair<string, string>("prev_to", prev?.Item2)
            });
            // Stops here, before Cards or any property is touched, so an older response cannot
            // overwrite the screen.
            if (!IsLatestLoad(load)) return;

            var cur = data.GetProperty("current");
            var changes = data.GetProperty("changes");
            // Change figures are shown only when "previous" is a JSON object; otherwise Chg
            // returns null for every key.
            bool hasPrev = data.GetProperty("previous").ValueKind == JsonValueKind.Object;

            double P(JsonElement root, string key) => root.GetProperty(key).GetDouble();
            double? Chg(string key) => hasPrev && changes.TryGetProperty(key, out var c) && c.ValueKind == JsonValueKind.Number
                ? c.GetDouble() : (double?)null;

            double revenue = P(cur, "revenue");
            double result = P(cur, "result");
            // Guarded against zero revenue, e.g. revenue 200000 and result 30000 give 15, shown as
            // "15%" by the "0.#" format.
            double margin = revenue > 0 ? result / revenue * 100.0 : 0;

            Cards.Clear();
            // GetDouble is cast to int, so a fractional count is truncated.
            int orders = (int)P(cur, "orders_count");
            int estimated = (int)P(cur, "estimated_orders");
            Cards.Add(new MetricCard("Выручка", Rub(revenue),
                estimated > 0 ? $"сумма заказов · по оценке {estimated} из {orders}" : "сумма заказов периода",
                Chg("revenue"), goodWhenUp: true, hasPrev));
            Cards.Add(new MetricCard("Оплачено клиентами", Rub(P(cur, "paid")),
                "по отметкам об оплате", Chg("paid"), goodWhenUp: true, hasPrev));
            // Debt and other expenses get no change value, and false in place of hasPrev, even
            // when a previous period exists.
            Cards.Add(new MetricCard("Ещё не оплачено", Rub(P(cur, "debt")),
                "долг клиентов по заказам периода", null, goodWhenUp: true, false));
            Cards.Add(new MetricCard("Заказов принято", P(cur, "orders_count").ToString("0"),
                "средний чек " + Rub(P(cur, "avg_check")), Chg("orders_count"), goodWhenUp: true, hasPrev));
            // Works and materials pass null instead of true for goodWhenUp.
            Cards.Add(new MetricCard("Работы (выполнено)", Rub(P(cur, "works")),
                $"заданий выполнено: {P(cur, "tasks_completed"):0}", Chg("works"), null, hasPrev));
            Cards.Add(new MetricCard("Закупки материалов", Rub(P(cur, "materials")),
                "по приёмке на склад (из «Финансов»)", Chg("materials"), null, hasPrev));
            Cards.Add(new MetricCard("Прочие расходы", Rub(P(cur, "other")),
                "аренда, инструмент и т.п.", null, goodWhenUp: true, false));
            Cards.Add(new MetricCard("Оценочный результат", Rub(result),
                $"рентабельность {margin:0.#}% (оценка)", Chg("result"), goodWhenUp: true, hasPrev));

            if (hasPrev && data.GetProperty("previous_range").ValueKind == JsonValueKind.Object)
            {
                var pr = data.GetProperty("previous_range");
                // Parses the server date with the invariant culture and shows it as
                // day.month.year.
                string Lbl(string k) => DateTime.Parse(pr.GetProperty(k).GetString()!, CultureInfo.InvariantCulture).ToString("dd.MM.yyyy");
                // When the preset returns no description in Item3, a generic "same-length previous
                // period" wording is used.
                Compare = $"Сравнение — {prev?.Item3 ?? "с предыдущим периодом такой же длины"}: {Lbl("date_from")} – {Lbl("date_to")}";
            }
            else Compare = periodName == "Всё время" ? "За всё время сравнения нет" : "";

            var snapshot = data.GetProperty("snapshot");
            Snapshot = $"Сейчас в работе заказов: {snapshot.GetProperty("orders_in_work").GetInt32()} · "
                + $"просрочено: {snapshot.GetProperty("orders_overdue").GetInt32()}";

            double works = P(cur, "works"), materials = P(cur, "materials"), other = P(cur, "other");
            double expenseTotal = works + materials + other;
            HasExpenses = expenseTotal > 0;
            // Only positive amounts become slices, so a zero category has no slice; when all three
            // are zero the array is empty and HasExpenses is false.
            ExpenseSeries = new[] { ("Работы", works, ChartKit.Blue), ("Материалы", materials, ChartKit.Orange), ("Прочее", other, ChartKit.Grey) }
                .Where(p => p.Item2 > 0)
                .Select(p => (ISeries)new PieSeries<double>
                {
                    Values = new[] { p.Item2 },
                    Name = p.Item1,
                    Fill = ChartKit.Fill(p.Item3),
                    InnerRadius = 50,
                    ToolTipLabelFormatter = pt => $"{ChartKit.Money(pt.Coordinate.PrimaryValue)} ({pt.Coordinate.PrimaryValue / expenseTotal:P0})"
                }).ToArray();

            // Raised only when works are positive but materials and other are both zero or less,
            // because the result then subtracts works alone.
            Warning = materials + other <= 0 && works > 0
                ? "В «Финансах» за период нет ни закупок материалов, ни прочих расходов — «Оценочный результат» учитывает только работы мастеров и завышен."
                : "";
            // Clears the loading text only after every property has been filled; any exception
            // above instead leaves its message in Status.
            Status = "";
        }
        catch (Exception ex) { Status = ex.Message; }
    }
}
