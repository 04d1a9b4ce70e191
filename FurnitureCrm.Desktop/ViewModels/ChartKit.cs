/*
 * Static helpers that build the SkiaSharp paints, number formatters and LiveCharts axis arrays
 * shared by the analytics charts. Colours are passed as hex strings and parsed with SKColor.Parse
 * on every call, so each paint and each axis array is a new instance. The money axes label their
 * ticks through Short, and MoneyAxisFor also derives a rounded tick step from the largest value on
 * the chart.
 */
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FurnitureCrm.Desktop.ViewModels
{
    /// <summary>Общее оформление графиков аналитики.</summary>
    public static class ChartKit
    {
        public const string Blue = "#2E86DE";
        public const string Green = "#28A745";
        public const string Orange = "#E67E22";
        public const string Red = "#DC3545";
        public const string Dark = "#2C3E50";
        public const string Grey = "#8EA4B8";

        public static SolidColorPaint Fill(string hex) => new SolidColorPaint(SKColor.Parse(hex));

        /// <summary>
        /// The width is the stroke thickness of the paint and is 3 when not given.
        /// </summary>
        public static SolidColorPaint Line(string hex, float width = 3f) => new SolidColorPaint(SKColor.Parse(hex), width);

        public static SolidColorPaint Text(string hex = "#5D6D7E")
        {
            var paint = new SolidColorPaint(SKColor.Parse(hex));
            // Labels drawn with this paint use the Segoe UI family.
            paint.SKTypeface = SKTypeface.FromFamilyName("Segoe UI");
            return paint;
        }

        /// <summary>Сумма в рублях с разделителями разрядов: «3 200 ₽».</summary>
        public static string Money(double value) => value.ToString("N0", CultureInfo.CurrentCulture).Replace('\u00A0', ' ') + " ₽";

        /// <summary>
        /// Picks the suffix from the absolute value, so negatives are shortened too: 1 250 000
        /// gives "1.25 млн", -2500 gives "-2.5 тыс.", 999 gives "999", with the decimal separator
        /// taken from the current culture.
        /// </summary>
        public static string Short(double value)
        {
            var abs = System.Math.Abs(value);
            if (abs >= 1_000_000) return (value / 1_000_000).ToString("0.##", CultureInfo.CurrentCulture) + " млн";
            if (abs >= 1000) return (value / 1000).ToString("0.#", CultureInfo.CurrentCulture) + " тыс.";
            return value.ToString("0", CultureInfo.CurrentCulture);
        }

        public static Axis[] MoneyAxis() => new[]
        {
            new Axis
            {
                Labeler = v => Short(v),
                LabelsPaint = Text(),
                TextSize = 12,
                MinLimit = 0,
                SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E9EC"))
            }
        };

        public static Axis[] LabelAxis(IEnumerable<string> labels, bool reverse = false) => new[]
        {
            new Axis
            {
                // The labels sequence is copied into an array, in reverse order when reverse is
                // true.
                Labels = reverse ? labels.Reverse().ToArray() : labels.ToArray(),
                LabelsPaint = Text(),
                TextSize = 12,
                ForceStepToMin = true,
                MinStep = 1
            }
        };

        /// <summary>Ось денег с шагом, который не даст LiveCharts насчитать десятки бессмысленных делений на большом разбросе.</summary>
        public static Axis[] MoneyAxisFor(double max)
        {
            // Aims at about six divisions and rounds the step up to 1, 2, 5 or 10 times a power of
            // ten: max 45 000 gives step 7500, magnitude 1000, normalized 7.5 and a step of 10
            // 000. Math.Max(max, 1) keeps Log10 finite for a zero or negative max, which gives a
            // step of 0.2.
            var step = System.Math.Max(max, 1) / 6;
            var magnitude = System.Math.Pow(10, System.Math.Floor(System.Math.Log10(step)));
            var normalized = step / magnitude;
            var rounded = (normalized <= 1 ? 1 : normalized <= 2 ? 2 : normalized <= 5 ? 5 : 10) * magnitude;

            return new[]
            {
                new Axis
                {
                    Labeler = v => Short(v),
                    LabelsPaint = Text(),
                    TextSize = 12,
                    MinLimit = 0,
                    MinStep = rounded,
                    SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E9EC"))
                }
            };
        }

        /// <summary>
        /// Axis for whole counts: it has no Labeler, so tick values keep the default labels, and
        /// MinStep 1 stops fractional ticks.
        /// </summary>
        public static Axis[] CountAxis() => new[]
        {
            new Axis
            {
                LabelsPaint = Text(),
                TextSize = 12,
                MinLimit = 0,
                MinStep = 1,
                SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#E5E9EC"))
            }
        };
    }
}
