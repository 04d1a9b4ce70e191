/*
 * Static helpers that turn form text into numbers or trimmed strings, tolerating blanks and
 * surrounding spaces.
 */
using System.Globalization;

namespace FurnitureCrm.Desktop.ViewModels
{
    internal static class InputParsing
    {
        /// <summary>
        /// Commas become dots before an invariant-culture parse, so "12,5" and " 12.5 " both give
        /// 12.5. However, "1,234.50" becomes "1.234.50" and fails. Null is treated as empty, which
        /// also fails.
        /// </summary>
        public static bool TryParseDecimal(string? text, out decimal value)
        {
            return decimal.TryParse(
                (text ?? "").Trim().Replace(',', '.'),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// пустое — null, иначе — число; нечисло — false.
        public static bool TryParseOptionalInt(string? text, out int? value)
        {
            // Set first so a failed parse leaves value null. For example, "" gives true with null,
            // " 42 " gives 42, and "4x" gives false.
            value = null;
            if (string.IsNullOrWhiteSpace(text)) return true;
            if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
            {
                value = parsed;
                return true;
            }
            return false;
        }

        /// <summary>
        /// "  ab " gives "ab"; null, empty or whitespace-only text gives null.
        /// </summary>
        public static string? NullIfBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }
}
