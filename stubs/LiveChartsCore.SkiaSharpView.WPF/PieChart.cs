// Stand-in for the LiveChartsCore.SkiaSharpView.WPF package's PieChart (the package is not served
// here): the chart is drawn through the served package's in-memory SKPieChart into a bitmap, again
// whenever the size or a bound property changes. Static picture: no tooltips.
using System.Windows;
using System.Windows.Media;
using LiveChartsCore.Measure;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class PieChart : FrameworkElement
{
    public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
        nameof(Series), typeof(IEnumerable<ISeries>), typeof(PieChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LegendPositionProperty = DependencyProperty.Register(
        nameof(LegendPosition), typeof(LegendPosition), typeof(PieChart),
        new FrameworkPropertyMetadata(LegendPosition.Hidden, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LegendTextPaintProperty = DependencyProperty.Register(
        nameof(LegendTextPaint), typeof(Paint), typeof(PieChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>One in-memory chart per control, redrawn with the current values on each render.</summary>
    private readonly SKPieChart _chart = new();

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

    protected override void OnRender(DrawingContext dc)
    {
        if (Series == null || !Series.Any()) return;

        _chart.Series = Series;
        _chart.LegendPosition = LegendPosition;
        if (LegendTextPaint != null) _chart.LegendTextPaint = LegendTextPaint;

        var bitmap = ChartBitmap.Draw(this, _chart);
        if (bitmap != null) dc.DrawImage(bitmap, new Rect(RenderSize));
    }
}
