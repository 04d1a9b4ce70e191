/*
 * Immutable display model for one metric card; the constructor turns a percentage change into the
 * comparison text and the brush that colours it. The three brushes are static and frozen, so every
 * card shares the same instances.
 */
using System;
using System.Globalization;
using System.Windows.Media;

namespace FurnitureCrm.Desktop.ViewModels
{
    /// <summary>Карточка показателя: крупное значение и короткое сравнение с прошлым периодом.</summary>
    public class MetricCard
    {
        private static readonly Brush Good = Frozen("#28A745");
        private static readonly Brush Bad = Frozen("#DC3545");
        private static readonly Brush Neutral = Frozen("#8EA4B8");

        /// <summary>
        /// Freeze makes the brush read-only, which lets the one static instance be shared by all
        /// cards and used from any thread.
        /// </summary>
        private static Brush Frozen(string hex)
        {
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            brush.Freeze();
            return brush;
        }

        /// <param name="goodWhenUp">true — рост лучше, false — хуже, null — нейтрально.</param>
        /// <param name="hasPrevious">false — сравнения с предыдущим периодом нет.</param>
        public MetricCard(string title, string value, string hint, double? change, bool? goodWhenUp = true, bool hasPrevious = true)
        {
            Title = title;
            ValueText = value;
            Hint = hint;

            // A missing previous period overrides change, so the comparison line is left empty
            // even when a value is given.
            if (!hasPrevious)
            {
                DeltaText = "";
                DeltaBrush = Neutral;
            }
            else if (change == null)
            {
                DeltaText = "к прошлому периоду: нет данных";
                DeltaBrush = Neutral;
            }
            else if (Math.Abs(change.Value) < 0.05)
            {
                DeltaText = "без изменений к прошлому периоду";
                DeltaBrush = Neutral;
            }
            else
            {
                var up = change.Value > 0;
                // The sign comes from the value itself: 12.34 gives "▲ +12.3%", while -3.2 gives
                // "▼ -3.2%" because the minus is kept after the arrow.
                DeltaText = (up ? "▲ +" : "▼ ") + change.Value.ToString("0.#", CultureInfo.CurrentCulture) + "% к прошлому периоду";
                // A rise is coloured good only when goodWhenUp is true and a fall only when it is
                // false; a null goodWhenUp leaves every change neutral.
                DeltaBrush = goodWhenUp == null ? Neutral : (up == goodWhenUp.Value ? Good : Bad);
            }
        }

        public string Title { get; }
        public string ValueText { get; }
        public string Hint { get; }
        public string DeltaText { get; }
        public Brush DeltaBrush { get; }
    }
}
