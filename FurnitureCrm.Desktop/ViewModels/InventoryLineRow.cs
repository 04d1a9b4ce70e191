/*
 * A row model for one stock-inventory line. It wraps the server's StockInventoryLine and turns the
 * expected quantity, lot details, difference, value difference and staleness into display strings
 * and a numeric State. CountedText is the only value the user edits. Each real change goes to the
 * callback given at construction, together with the text it replaced. That owner later calls
 * Refresh with the line the server sent back, or RevertCountedText to undo the edit. Both of those
 * write the field directly, so neither one calls the callback again.
 */
using System;
using System.Collections.Generic;

namespace FurnitureCrm.Desktop.ViewModels
{
    /// <summary>
    /// Строка инвентаризации: что по учёту, что посчитали, насколько сошлось — состояние,
    /// разница в штуках и в рублях, пометка «устарело».
    /// </summary>
    public class InventoryLineRow : ViewModelBase
    {
        /// <summary>
        /// Receives the row and the counted text from before the edit, so the owner can put that
        /// text back if its save fails.
        /// </summary>
        private readonly Func<InventoryLineRow, string, System.Threading.Tasks.Task> _onCountEdited;
        private FurnitureCrm.Core.Models.StockInventoryLine _line;
        private string _countedText;
        private bool _canEdit;

        /// <param name="canEdit">Можно ли вводить подсчёт: нет права на ревизию и у уже закрытой
        /// ревизии — только посмотреть, что посчитано.</param>
        public InventoryLineRow(FurnitureCrm.Core.Models.StockInventoryLine line, bool canEdit,
            Func<InventoryLineRow, string, System.Threading.Tasks.Task> onCountEdited)
        {
            _line = line;
            _canEdit = canEdit;
            // Starts from the server's counted quantity; a line that has not been counted yet
            // shows an empty box.
            _countedText = FormatCounted(line);
            _onCountEdited = onCountEdited;
        }

        public FurnitureCrm.Core.Models.StockInventoryLine Line => _line;

        public int LineId => _line.Id;
        public string ItemName => _line.ItemName;
        public string Unit => _line.Unit;

        public string ExpectedText => $"{_line.ExpectedQuantity:0.##}";

        public string LotText
        {
            get
            {
                // Example: lot 12 from a supplier, with length 2800, no width and thickness 16,
                // gives "#12 · supplier · 2800×?×16 мм · received date". The size part is dropped
                // only when all three sizes are null.
                var parts = new List<string> { $"#{_line.LotId}" };
                if (!string.IsNullOrWhiteSpace(_line.Supplier)) parts.Add(_line.Supplier);
                if (_line.LengthMm != null || _line.WidthMm != null || _line.ThicknessMm != null)
                    parts.Add($"{_line.LengthMm?.ToString() ?? "?"}×{_line.WidthMm?.ToString() ?? "?"}×{_line.ThicknessMm?.ToString() ?? "?"} мм");
                if (!string.IsNullOrWhiteSpace(_line.ReceivedAt)) parts.Add(_line.ReceivedAt);
                return string.Join(" · ", parts);
            }
        }

        public string DifferenceText
        {
            get
            {
                if (_line.Difference == null) return "";
                if (_line.Difference.Value == 0) return "совпало";
                // The "+0.##;-0.##" format always writes a sign: 1.5 gives "+1.5 шт" and -2 gives
                // "-2 шт". Zero never gets here, because it is handled above.
                return $"{_line.Difference.Value:+0.##;-0.##} {_line.Unit}";
            }
        }

        /// <summary>
        /// Both a null and a zero value difference show as blank, not as "0 ₽".
        /// </summary>
        public string DifferenceValueText =>
            _line.DifferenceValue is null or 0 ? "" : $"{_line.DifferenceValue.Value:+0.##;-0.##} ₽";

        /// <summary>0 — не посчитано, 1 — совпало, 2 — излишек, 3 — недостача, 4 — остаток
        /// изменился после подсчёта (пересчитать).</summary>
        public int State
        {
            get
            {
                // Staleness is checked first, so a stale line shows 4 even when its recorded
                // difference is zero.
                if (_line.IsStale) return 4;
                if (_line.Difference == null) return 0;
                if (_line.Difference.Value == 0) return 1;
                return _line.Difference.Value > 0 ? 2 : 3;
            }
        }

        public string StaleText => _line.IsStale
            ? $"Остаток изменился после подсчёта (сейчас по учёту {_line.CurrentBalance:0.##}) — пересчитайте"
            : "";

        public bool CanEdit
        {
            get => _canEdit;
            set => SetProperty(ref _canEdit, value);
        }

        public string CountedText
        {
            get => _countedText;
            set
            {
                // Setting the same text again returns here, so it never triggers a second save.
                if (_countedText == value) return;
                var previous = _countedText;
                _countedText = value;
                // The notification goes out before the callback runs. The callback's Task is not
                // awaited, so the setter returns at once while the save goes on.
                OnPropertyChanged(nameof(CountedText));
                _onCountEdited(this, previous);
            }
        }

        public void Refresh(FurnitureCrm.Core.Models.StockInventoryLine line)
        {
            _line = line;
            _countedText = FormatCounted(line);
            // An empty property name tells WPF that every property changed. Every derived text
            // reads _line, so all of them must be refreshed.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>Откат подсчёта после неудачной записи — без повторной отправки на сервер.</summary>
        public void RevertCountedText(string text)
        {
            _countedText = text;
            OnPropertyChanged(nameof(CountedText));
        }

        private static string FormatCounted(FurnitureCrm.Core.Models.StockInventoryLine line)
            => line.CountedQuantity == null ? "" : line.CountedQuantity.Value.ToString("0.####");
    }
}
