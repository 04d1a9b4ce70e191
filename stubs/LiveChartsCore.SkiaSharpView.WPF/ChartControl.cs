// Part of the stand-in for the LiveChartsCore.SkiaSharpView.WPF package's controls (CartesianChart,
// PieChart): what both share — series and legend — and the drawing of an in-memory chart of the
// served LiveChartsCore.SkiaSharpView into a WPF bitmap, again whenever the size or a bound
// property changes. Static picture: no tooltips or zoom.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveChartsCore.Measure;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF;

public abstract class ChartControl : FrameworkElement
{
    public static readonly DependencyProperty SeriesProperty = Register(nameof(Series), typeof(IEnumerable<ISeries>), null, typeof(ChartControl));

    public static readonly DependencyProperty LegendPositionProperty =
        Register(nameof(LegendPosition), typeof(LegendPosition), LegendPosition.Hidden, typeof(ChartControl));

    public static readonly DependencyProperty LegendTextPaintProperty = Register(nameof(LegendTextPaint), typeof(Paint), null, typeof(ChartControl));

    public IEnumerable<ISeries>? Series
    {
        get => (IEnumerable<ISeries>?)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public LegendPosition LegendPosition
    {
        get => (LegendPosition)GetValue(LegendPositionProperty);
        set => SetValue(LegendPositionProperty, value);
    }

    public Paint? LegendTextPaint
    {
        get => (Paint?)GetValue(LegendTextPaintProperty);
        set => SetValue(LegendTextPaintProperty, value);
    }

    /// <summary>A property whose change redraws the chart.</summary>
    protected static DependencyProperty Register(string name, Type type, object? defaultValue, Type owner) =>
        DependencyProperty.Register(name, type, owner,
            new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The control's in-memory chart, given the current values.</summary>
    protected abstract InMemorySkiaSharpChart Prepare();

    protected override void OnRender(DrawingContext dc)
    {
        // No series, nothing to draw (the view models start with empty series and axes).
        if (Series == null || !Series.Any()) return;

        var dpi = VisualTreeHelper.GetDpi(this);
        var width = (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX);
        var height = (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY);
        if (width < 1 || height < 1) return;

        var chart = Prepare();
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
        dc.DrawImage(bitmap, new Rect(RenderSize));
    }
}
