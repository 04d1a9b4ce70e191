// Stand-in for the workshop's CRM server: a minimal one-page PDF written by hand for the print routes.
using System.Globalization;
using System.Text;

namespace CrmServer;

public static class Pdf
{
    /// <summary>One A4 page of text lines in Helvetica. The standard font has no Cyrillic, so text is transliterated.</summary>
    public static byte[] Build((string Title, List<string> Lines) doc)
    {
        var content = new StringBuilder("BT /F1 14 Tf 50 800 Td (" + Esc(doc.Title) + ") Tj /F1 10 Tf 0 -24 Td\n");
        foreach (var line in doc.Lines.Take(60)) content.Append("(" + Esc(line) + ") Tj 0 -12 Td\n");
        content.Append("ET");
        var body = content.ToString();
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Length {Encoding.ASCII.GetByteCount(body)} >>\nstream\n{body}\nendstream",
        };
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(Encoding.ASCII.GetByteCount(sb.ToString()));
            sb.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = Encoding.ASCII.GetByteCount(sb.ToString());
        sb.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) sb.Append(o.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        sb.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    private const string Cyr = "абвгдеёжзийклмнопрстуфхцчшщъыьэюя";
    private static readonly string[] Lat = "a b v g d e e zh z i y k l m n o p r s t u f kh ts ch sh shch - y - e yu ya".Split(' ');

    public static string Translit(string s)
    {
        var sb = new StringBuilder();
        foreach (var ch in s)
        {
            int i = Cyr.IndexOf(char.ToLowerInvariant(ch));
            if (i < 0) { sb.Append(ch < 128 ? ch : ch == '№' ? 'N' : ch == '₽' ? 'R' : '?'); continue; }
            var t = Lat[i].Trim('-');
            sb.Append(char.IsUpper(ch) && t.Length > 0 ? char.ToUpperInvariant(t[0]) + t[1..] : t);
        }
        return sb.ToString();
    }

    private static string Esc(string s) => Translit(s).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
}

/// <summary>The printable documents: a title and the lines of the document's data.</summary>
public static class Documents
{
    public static (string Title, List<string> Lines) Render(Store s, string path, DateTime? from, DateTime? to)
    {
        var p = path.Split('/');
        int id = p.Length > 1 && int.TryParse(p[1], out var n) ? n : 0;
        var lines = new List<string> { s.Company.CompanyName, "" };
        string title;
        if (p is ["order", _, "tasks" or "quote" or "purchases"])
        {
            var o = s.OrderById(id);
            lines.AddRange(new[] { $"Клиент: {o.ClientName}, {o.ClientPhone}, {o.ClientAddress}", $"Принят: {o.AcceptedDate}, срок: {o.Deadline}", $"Изделия: {o.Items} {o.Description}" });
            lines.AddRange(p[2] switch
            {
                "tasks" => s.Tasks.Where(t => t.OrderId == id).Select(t => $"[{t.Department}] {t.Title}: {t.AssignedName ?? "не назначен"} ({t.Status})"),
                "quote" => new[] { $"Материал: {o.Material}", $"Стоимость: {Store.Price(o):0.##} ₽, предоплата {o.Prepayment:0.##} ₽", s.Company.QuoteTerms },
                _ => s.Needs.Where(x => x.OrderId == id && x.Status != "cancelled").Select(x => $"{x.Name}: {x.QuantityText} ({x.Status}) {x.Supplier}"),
            });
            title = $"Заказ #{id}: " + (p[2] == "tasks" ? "бланк для цехов" : p[2] == "quote" ? "заказ-наряд" : "закупки");
        }
        else if (p is ["lot", _, "receipt"])
        {
            var l = s.LotById(id);
            lines.AddRange(new[] { $"{l.ItemName} ({l.CategoryName}): {l.QuantityInitial:0.##} {l.Unit} по {l.UnitPriceText}, сумма {l.QuantityInitial * l.UnitPrice:0.##} ₽",
                $"Поставщик: {l.Supplier}, дата: {l.ReceivedAt}", l.OwnerText });
            title = $"Накладная прихода №{id}";
        }
        else if (p is ["inventory", _])
        {
            var inv = s.Counted(s.InventoryById(id));
            lines.Add($"{inv.ScopeText}: {inv.StatusText}");
            lines.AddRange(inv.Lines.Select(x => $"#{x.LotId} {x.ItemName}: учёт {x.ExpectedQuantity:0.##}, факт {x.CountedQuantity:0.##}, разница {x.Difference:0.##} {x.Unit} ({x.DifferenceValue:0.##} ₽)"));
            lines.Add(inv.SummaryText);
            title = $"Инвентаризация №{id}";
        }
        else if (p is ["writeoff"])
        {
            lines.Add($"Период: {from:dd.MM.yyyy} - {to:dd.MM.yyyy}");
            lines.AddRange(s.Movements.Where(m => m.MovementType == "writeoff" && Store.InRange(m.CreatedAt, from, to))
                .Select(m => $"{m.CreatedAt?[..10]} партия #{m.LotId} {m.ItemName}: {m.Quantity:0.##} {m.Unit} {m.OrderText} {m.Note}"));
            title = "Акт списания";
        }
        else throw new ApiError(404, $"Нет документа {path}");
        return (title, lines);
    }
}
