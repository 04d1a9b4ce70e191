/*
 * Builds the shortage forecast from the API's "forecast" report, which takes no parameters. Each
 * row's status code becomes a readable action. Rows for materials not linked to the nomenclature
 * get a note and no free-stock figure, and each row gets a level 0, 1 or 2 under StateKey. The
 * summary counts rows per action from the totals and adds the unlinked count only when it is above
 * zero.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using FurnitureCrm.Core.Services;

namespace FurnitureCrm.Desktop.ViewModels
{
    /// <summary>
    /// Отчёт "Прогноз дефицита" — что купить или забрать со склада и успеть к срокам.
    /// </summary>
    public class ForecastReportViewModel : ReportViewModelBase
    {
        public ForecastReportViewModel(ApiService api) : base(api)
        {
            Columns = new[]
            {
                new ReportColumn("Материал", "name", star: true),
                new ReportColumn("Ед.", "unit"),
                new ReportColumn("Нужно", "to_buy", "N2", right: true),
                new ReportColumn("Свободно на складе", "free", "N2", right: true),
                new ReportColumn("Дефицит", "shortage", "N2", right: true),
                new ReportColumn("Заказано, ждём", "ordered", "N2", right: true),
                new ReportColumn("Заказов", "orders", "N0", right: true),
                new ReportColumn("Ближайший срок", "deadline", "dd.MM.yyyy"),
                new ReportColumn("Дней до срока", "days", "N0", right: true),
                new ReportColumn("Что делать", "action"),
                new ReportColumn("Дефицит, ₽", "sum", "N0", right: true),
            };
        }

        public override string ExportName => "sklad-prognoz-defitsita";

        protected override async Task FetchAsync()
        {
            JsonElement data = await Api.GetStockReportAsync("forecast", null);

            // Maps status codes to labels; a code missing from this map is shown as it came.
            var actions = new Dictionary<string, string>
            {
                ["buy"] = "Купить",
                ["from_stock"] = "Взять со склада",
                ["waiting"] = "Ждём поставку",
                ["late"] = "Поставка опаздывает",
            };
            JsonElement rows = data.GetProperty("rows");
            SetRows(rows.EnumerateArray().Select(r =>
            {
                string code = Str(r, "status");
                int? daysLeft = Int(r, "days_left");
                // GetProperty and GetBoolean throw if "linked" is absent or not a JSON boolean,
                // which fails the whole fetch.
                bool linked = r.GetProperty("linked").GetBoolean();
                string action = (actions.GetValueOrDefault(code, code))
                                + (linked ? "" : " (нет в номенклатуре)");
                // An unlinked row leaves the free column empty. Level 2 goes to "late" rows and to
                // "buy" rows with three or fewer days left, negatives included. Other "buy" rows
                // get 1 and all else 0. A null days_left does not match "is <= 3", so "buy" with 2
                // days gives 2, with 5 or null gives 1.
                return new Dictionary<string, object?>
                {
                    ["name"] = Str(r, "name"),
                    ["unit"] = Str(r, "unit"),
                    ["to_buy"] = Dec(r, "to_buy"),
                    ["free"] = linked ? Dec(r, "free_stock") : null,
                    ["shortage"] = Dec(r, "shortage"),
                    ["ordered"] = Dec(r, "ordered"),
                    ["orders"] = Dec(r, "orders_count"),
                    ["deadline"] = Day(r, "earliest_deadline"),
                    ["days"] = daysLeft is null ? null : (decimal?)daysLeft.Value,
                    ["action"] = action,
                    ["sum"] = Dec(r, "shortage_sum"),
                    [StateKey] = code == "late" || (code == "buy" && daysLeft is <= 3) ? 2
                        : code == "buy" ? 1 : 0,
                };
            }));

            JsonElement t = data.GetProperty("totals");
            // Int(t, "unlinked") > 0 is false for a null value, so the unlinked tail is left out
            // both then and at zero.
            Summary = $"Позиций: {Int(t, "items")} · купить: {Int(t, "buy")} · " +
                      $"взять со склада: {Int(t, "from_stock")} · " +
                      $"ждём поставку: {Int(t, "waiting")} (опаздывает: {Int(t, "late")}) · " +
                      $"сумма дефицита: {Money(Dec(t, "shortage_sum") ?? 0)}" +
                      (Int(t, "unlinked") > 0 ? $" · без привязки к номенклатуре: {Int(t, "unlinked")}" : "");
        }
    }
}
