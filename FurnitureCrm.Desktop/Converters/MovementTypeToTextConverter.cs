using System.Globalization;
using System.Windows.Data;

namespace FurnitureCrm.Desktop.Converters;

/// <summary>
/// Код движения по складу → русская подпись (приход партии и те же слова, что в заголовке
/// окна движения).
/// Неизвестный код показывается как есть.
/// </summary>
public class MovementTypeToTextConverter : IValueConverter
{
    public static string ToText(string? movementType) => movementType switch
    {
        "receipt" => "Приход",
        "issue" => "Выдача в работу",
        "return" => "Возврат на склад",
        "writeoff" => "Списание в отходы",
        "adjustment" => "Корректировка остатка",
        _ => movementType ?? ""
    };

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        ToText(value as string);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
