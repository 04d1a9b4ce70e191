// Part of the stand-in for the LiveChartsCore.SkiaSharpView.WPF package's controls (CartesianChart,
// PieChart): draws an in-memory chart of the served LiveChartsCore.SkiaSharpView into a WPF bitmap.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF;

internal static class ChartBitmap
{
    /// <summary>
    /// Draws the chart at the host's size in device pixels; null while the host has no size yet.
    /// </summary>
    public static BitmapSource? Draw(FrameworkElement host, InMemorySkiaSharpChart chart)
    {
        var dpi = VisualTreeHelper.GetDpi(host);
        var width = (int)Math.Ceiling(host.ActualWidth * dpi.DpiScaleX);
        var height = (int)Math.Ceiling(host.ActualHeight * dpi.DpiScaleY);
        if (width < 1 || height < 1) return null;

        chart.Width = width;
        chart.Height = height;
        chart.Background = SKColors.Transparent;

        using var image = chart.GetImage();
        var bitmap = new WriteableBitmap(width, height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32, null);
        bitmap.Lock();
        image.ReadPixels(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul),
            bitmap.BackBuffer, bitmap.BackBufferStride, 0, 0);
        bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
        bitmap.Unlock();
        bitmap.Freeze();
        return bitmap;
    }
}
