/*
 * Builds the dead-stock report from the threshold typed into DaysText. It checks that threshold,
 * asks the API for the "dead-stock" report with it, and maps each returned row onto the column
 * keys declared in the constructor. It then writes a one-line summary from the totals. Rows idle
 * for at least twice the threshold get level 1 under StateKey, and the rest get 0.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using FurnitureCrm.Core.Services;

namespace FurnitureCrm.Desktop.ViewModels
{
    /// <summary>
    /// Отчёт "Мёртвый запас" — ликвидные позиции без движения, деньги в запасе.
    /// </summary>
    public class DeadStockReportViewModel : ReportViewModelBase
    {
        /// <summary>
        /// Kept as text because it is edited directly; it is parsed and range-checked only when a
        /// fetch runs.
        /// </summary>
        private string _daysText = "90";

        public DeadStockReportViewModel(ApiService api) : base(api)
        {
            Columns = new[]
            {
                new ReportColumn("Категория", "category"),
                new ReportColumn("Позиция", "item", star: true),
                new ReportColumn("Партия №", "lot", "N0", right: true),
                new ReportColumn("Остаток", "balance", "N2", right: true),
                new ReportColumn("Ед.", "unit"),
                new ReportColumn("Цена, ₽", "price", "N2", right: true),
                new ReportColumn("Стоимость, ₽", "value", "N2", right: true),
                new ReportColumn("Поставщик", "supplier"),
                new ReportColumn("Последнее движение", "last", "dd.MM.yyyy"),
                new ReportColumn("Без движения, дн.", "idle", "N0", right: true),
            };
        }

        public override string ExportName => "sklad-mertvyj-zapas";

        /// <summary>
        /// Setting it does not reload; the new threshold applies on the next fetch.
        /// </summary>
        public string DaysText
        {
            get => _daysText;
            set => SetProperty(ref _daysText, value);
        }

        protected override async Task FetchAsync()
        {
            // Trimmed before parsing, so " 120 " gives 120. Empty or non-numeric text, 0, or 4000
            // throw with the message below, and no request is sent.
            if (!int.TryParse(DaysText.Trim(), out int days) || days < 1 || days > 3650)
                throw new System.Exception("Число дней — целое от 1 до 3650");

            JsonElement data = await Api.GetStockReportAsync(
                "dead-stock", new[] { new KeyValuePair<string, string>("days", days.ToString()) });

            JsonElement rows = data.GetProperty("rows");
            // Example of the StateKey value with days 90: idle_days 200 gives 1 (200 >= 180), 150
            // gives 0, and a missing idle_days counts as 0.
            SetRows(rows.EnumerateArray().Select(r => new Dictionary<string, object?>
            {
                ["category"] = Str(r, "category_name"),
                ["item"] = Str(r, "item_name"),
                ["lot"] = Dec(r, "lot_id"),
                ["balance"] = Dec(r, "balance"),
                ["unit"] = Str(r, "unit"),
                ["price"] = Dec(r, "unit_price"),
                ["value"] = Dec(r, "value"),
                ["supplier"] = Str(r, "supplier"),
                ["last"] = Day(r, "last_movement_at"),
                ["idle"] = Dec(r, "idle_days"),
                [StateKey] = (Int(r, "idle_days") ?? 0) >= days * 2 ? 1 : 0,
            }));

            // A missing value total is shown as zero money.
            JsonElement t = data.GetProperty("totals");
            Summary = $"Партий без движения {days}+ дн.: {Int(t, "lots")} · " +
                      $"заморожено в запасе: {Money(Dec(t, "value") ?? 0)}";
        }
    }
}
