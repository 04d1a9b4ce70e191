using System.Globalization;
using System.IO;
using System.Text;

namespace FurnitureCrm.Desktop.Services;

/// <summary>
/// Выгрузка таблиц в CSV под Excel: разделитель «;», UTF-8 с BOM,
/// даты dd.MM.yyyy. Формулы не пишем: значения уже посчитанные.
/// </summary>
public static class CsvExporter
{
    public static void Write(string path, IReadOnlyList<string> headers,
        IEnumerable<IReadOnlyList<object?>> rows)
    {
        // The ru-RU culture gives a comma decimal separator, which does not clash with the ";"
        // field separator.
        var culture = CultureInfo.GetCultureInfo("ru-RU");
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(";", headers.Select(Escape)));
        foreach (var r in rows)
            sb.AppendLine(string.Join(";", r.Select(v => Escape(Format(v, culture)))));
        // The BOM makes Excel read the file as UTF-8 instead of the system code page.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    private static string Format(object? value, CultureInfo culture) => value switch
    {
        null => "",
        System.DateTime d => d.ToString("dd.MM.yyyy", culture),
        decimal dec => dec.ToString("0.####", culture),
        double dbl => dbl.ToString("0.####", culture),
        bool b => b ? "да" : "нет",
        _ => Convert.ToString(value, culture) ?? ""
    };

    private static string Escape(string text)
    {
        // вставка/импорт Excel трактует «=», «+», «-», «@» в начале ячейки как формулу
        // (CWE-1236): префиксуем апостроф, отрицательные числа (-123.45) не трогаем
        if (text.Length > 0 && (text[0] == '=' || text[0] == '@'
                                || ((text[0] == '+' || text[0] == '-')
                                    && !char.IsDigit(text.ElementAtOrDefault(1)))))
            text = "'" + text;
        // Quoting is needed only for separator, quote or line-break characters; inner quotes are
        // doubled.
        if (text.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0) return text;
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }
}
