/*
 * Turns a status code into its Russian label through a fixed dictionary; null or non-string input
 * becomes an empty string, and an unknown code such as "archived" comes back unchanged.
 */
using System.Globalization;
using System.Windows.Data;

namespace FurnitureCrm.Desktop.Converters;

/// <summary>
/// Код статуса заказа (или задачи) → русская подпись; «all» — пункт фильтра «Все».
/// Неизвестный код показывается как есть.
/// </summary>
public class StatusToTextConverter : IValueConverter
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["all"] = "Все",
        ["new"] = "Новый",
        ["in_progress"] = "В работе",
        ["ready"] = "Готов",
        ["delivered"] = "Доставлен",
        ["completed"] = "Завершён",
        ["pending"] = "Ожидает",
        ["blocked"] = "Блок",
        ["issue"] = "Проблема",
    };

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The empty-string fallback keeps TryGetValue from throwing on a null key, and then yields
        // an empty label.
        var status = value as string ?? "";
        return Texts.TryGetValue(status, out var text) ? text : status;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
