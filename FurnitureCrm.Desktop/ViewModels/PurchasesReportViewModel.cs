/*
 * Builds the purchases-by-order-deadline report for a scope picked from a fixed list. Picking
 * another scope name starts a reload. The fetch sends that scope's code to the API's "purchases"
 * report and drops a reply that arrives after the scope changed again. It then maps the rows onto
 * the declared columns with a level under StateKey, and writes a summary counting rows by status
 * from the totals.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using FurnitureCrm.Core.Services;

namespace FurnitureCrm.Desktop.ViewModels
{
    /// <summary>
    /// Отчёт "Закупки по сроку заказа" — что заказать, заказанное, просроченное.
    /// </summary>
    public class PurchasesReportViewModel : ReportViewModelBase
    {
        /// <summary>
        /// Names are what the user picks and what ScopeName holds; codes are sent as the "scope"
        /// parameter. The first entry is the default.
        /// </summary>
        private static readonly (string Name, string Code)[] Scopes =
            { ("Все закупки", "all"), ("Нужно заказать", "needed"),
              ("Заказано, ждём", "ordered"), ("Просрочено", "overdue") };

        private string _scope = Scopes[0].Name;

        public PurchasesReportViewModel(ApiService api) : base(api)
        {
            Columns = new[]
            {
                new ReportColumn("Заказ №", "order", "N0", right: true),
                new ReportColumn("Клиент", "client"),
                new ReportColumn("Срок заказа", "deadline", "dd.MM.yyyy"),
                new ReportColumn("Материал", "name", star: true),
                new ReportColumn("Кол-во", "qty", "N2", right: true),
                new ReportColumn("Ед.", "unit"),
                new ReportColumn("Статус", "status"),
                new ReportColumn("Поставщик", "supplier"),
                new ReportColumn("Ожидается", "expected", "dd.MM.yyyy"),
                new ReportColumn("Просрочка, дн.", "late", "N0", right: true),
                new ReportColumn("Сумма, ₽", "sum", "N2", right: true),
            };
        }

        public override string ExportName => "sklad-zakupki";

        /// <summary>
        /// A new list is built on each read, in Scopes order.
        /// </summary>
        public IReadOnlyList<string> ScopeNames => Scopes.Select(s => s.Name).ToList();

        public string ScopeName
        {
            get => _scope;
            // Only a real change reloads; setting the same name again does nothing. The load is
            // not awaited.
            set
            {
                if (SetProperty(ref _scope, value))
                    _ = LoadAsync();
            }
        }

        protected override async Task FetchAsync()
        {
            // Captured before the await so the check after it can tell whether the choice changed
            // in the meantime.
            string scope = _scope;
            // First throws if the name is not one of the Scopes names.
            string code = Scopes.First(s => s.Name == scope).Code;
            JsonElement data = await Api.GetStockReportAsync(
                "purchases", new[] { new KeyValuePair<string, string>("scope", code) });
            // The reply for a scope that is no longer chosen is dropped.
            if (scope != _scope) return;

            JsonElement rows = data.GetProperty("rows");
            // overdue is true only for days_overdue above zero, and a null value gives false.
            // Overdue rows get level 2. "needed" rows with three or fewer days to the deadline get
            // 1, with null days not matching, and all else gets 0. Any status other than "needed"
            // is shown as ordered, and the delay column is filled only for overdue rows.
            SetRows(rows.EnumerateArray().Select(r =>
            {
                bool overdue = Int(r, "days_overdue") > 0;
                int? toDeadline = Int(r, "days_to_deadline");
                bool needed = Str(r, "status") == "needed";
                return new Dictionary<string, object?>
                {
                    ["order"] = Dec(r, "order_id"),
                    ["client"] = Str(r, "client_name"),
                    ["deadline"] = Day(r, "order_deadline"),
                    ["name"] = Str(r, "name"),
                    ["qty"] = Dec(r, "quantity"),
                    ["unit"] = Str(r, "unit"),
                    ["status"] = needed ? "Нужно заказать" : "Заказано",
                    ["supplier"] = Str(r, "supplier"),
                    ["expected"] = Day(r, "expected_date"),
                    ["late"] = overdue ? Dec(r, "days_overdue") : null,
                    ["sum"] = Dec(r, "expected_sum"),
                    [StateKey] = overdue ? 2
                        : (needed && toDeadline is <= 3 ? 1 : 0),
                };
            }));

            JsonElement t = data.GetProperty("totals");
            Summary = $"Строк: {Int(t, "count")} · нужно заказать: {Int(t, "needed")} · " +
                      $"заказано: {Int(t, "ordered")} · просрочено: {Int(t, "overdue")} · " +
                      $"ожидаемая сумма: {Money(Dec(t, "expected_sum") ?? 0)}";
        }
    }
}
