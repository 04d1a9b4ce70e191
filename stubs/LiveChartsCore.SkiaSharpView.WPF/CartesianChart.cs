// Stand-in for the LiveChartsCore.SkiaSharpView.WPF package's CartesianChart (the package is not
// served here): the chart is drawn through the served package's in-memory SKCartesianChart into a
// bitmap, again whenever the size or a bound property changes. Static picture: no tooltips or zoom.
using System.Windows;
using System.Windows.Media;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class CartesianChart : FrameworkElement
{
    public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
        nameof(Series), typeof(IEnumerable<ISeries>), typeof(CartesianChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty XAxesProperty = DependencyProperty.Register(
        nameof(XAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty YAxesProperty = DependencyProperty.Register(
        nameof(YAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LegendPositionProperty = DependencyProperty.Register(
        nameof(LegendPosition), typeof(LegendPosition), typeof(CartesianChart),
        new FrameworkPropertyMetadata(LegendPosition.Hidden, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LegendTextPaintProperty = DependencyProperty.Register(
        nameof(LegendTextPaint), typeof(Paint), typeof(CartesianChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>One in-memory chart per control, redrawn with the current values on each render.</summary>
    private readonly SKCartesianChart _chart = new();

    public IEnumerable<ISeries>? Series
    {
        get => (IEnumerable<ISeries>?)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public IEnumerable<ICartesianAxis>? XAxes
    {
        get => (IEnumerable<ICartesianAxis>?)GetValue(XAxesProperty);
        set => SetValue(XAxesProperty, value);
    }

    public IEnumerable<ICartesianAxis>? YAxes
    {
        get => (IEnumerable<ICartesianAxis>?)GetValue(YAxesProperty);
        set => SetValue(YAxesProperty, value);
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

    protected override void OnRender(DrawingContext dc)
    {
        // No series, nothing to draw (the view models start with empty series and axes).
        if (Series == null || !Series.Any()) return;

        _chart.Series = Series;
        // The engine needs at least one axis per direction; an empty list gets a default axis.
        _chart.XAxes = XAxes != null && XAxes.Any() ? XAxes : new ICartesianAxis[] { new Axis() };
        _chart.YAxes = YAxes != null && YAxes.Any() ? YAxes : new ICartesianAxis[] { new Axis() };
        _chart.LegendPosition = LegendPosition;
        if (LegendTextPaint != null) _chart.LegendTextPaint = LegendTextPaint;

        var bitmap = ChartBitmap.Draw(this, _chart);
        if (bitmap != null) dc.DrawImage(bitmap, new Rect(RenderSize));
    }
}
