/*
 * Maps an order or task status code to a frozen brush by dictionary lookup, falling back to the
 * shared gray brush for null, non-string or unknown values; every brush is built once in static
 * fields and reused by all bindings.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace FurnitureCrm.Desktop.Converters;

/// <summary>
/// Код статуса заказа (или задачи) → кисть для цветной плашки статуса.
/// Неизвестный код — серая плашка.
/// </summary>
public class StatusToColorConverter : IValueConverter
{
    /// <summary>
    /// Declared before Colors so it is already set when the dictionary initializer reuses it for
    /// "completed"; static fields initialize in text order.
    /// </summary>
    private static readonly Brush Gray = Freeze(0x6C, 0x75, 0x7D);

    private static readonly Dictionary<string, Brush> Colors = new()
    {
        ["new"] = Freeze(0x34, 0x98, 0xDB),
        ["in_progress"] = Freeze(0xF3, 0x9C, 0x12),
        ["ready"] = Freeze(0x27, 0xAE, 0x60),
        ["delivered"] = Freeze(0x8E, 0x44, 0xAD),
        ["completed"] = Gray,
        ["pending"] = Freeze(0x95, 0xA5, 0xA6),
        ["blocked"] = Freeze(0xDC, 0x35, 0x45),
        ["issue"] = Freeze(0xDC, 0x35, 0x45),
    };

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string status && Colors.TryGetValue(status, out var brush) ? brush : Gray;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    private static Brush Freeze(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
