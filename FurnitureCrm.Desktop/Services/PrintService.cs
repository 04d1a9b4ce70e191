using System.Diagnostics;
using System.IO;
using FurnitureCrm.Core.Services;

namespace FurnitureCrm.Desktop.Services;

/// <summary>
/// Печатные документы (накладные, акты, бланки заказа): PDF с сервера сохраняется во временную
/// папку и открывается программой, связанной с PDF в Windows, — оттуда его и печатают.
/// </summary>
public static class PrintService
{
    /// <summary>
    /// Открывает документ по пути сервера (например "order/15/quote"). Возвращает null при успехе
    /// или текст ошибки для показа — исключений не бросает.
    /// </summary>
    public static async Task<string?> OpenAsync(ApiService api, string path, string fileName)
    {
        try
        {
            var bytes = await api.DownloadDocumentAsync(path);
            var file = Path.Combine(Path.GetTempPath(), fileName + ".pdf");
            await File.WriteAllBytesAsync(file, bytes);
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            return null;
        }
        catch (Exception ex)
        {
            return $"Не удалось открыть документ: {ex.Message}";
        }
    }
}
