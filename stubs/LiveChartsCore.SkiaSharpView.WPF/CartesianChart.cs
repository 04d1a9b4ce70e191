// Stand-in for the LiveChartsCore.SkiaSharpView.WPF package's CartesianChart (the package is not
// served here): the chart is drawn through the served package's in-memory SKCartesianChart (see
// ChartControl).
using System.Windows;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.SKCharts;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class CartesianChart : ChartControl
{
    public static readonly DependencyProperty XAxesProperty = Register(nameof(XAxes), typeof(IEnumerable<ICartesianAxis>), null,
        typeof(CartesianChart));

    public static readonly DependencyProperty YAxesProperty = Register(nameof(YAxes), typeof(IEnumerable<ICartesianAxis>), null,
        typeof(CartesianChart));

    /// <summary>One in-memory chart per control, redrawn with the current values on each render.</summary>
    private readonly SKCartesianChart _chart = new();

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

    protected override InMemorySkiaSharpChart Prepare()
    {
        _chart.Series = Series!;
        // The engine needs at least one axis per direction; an empty list gets a default axis.
        _chart.XAxes = XAxes != null && XAxes.Any() ? XAxes : new ICartesianAxis[] { new Axis() };
        _chart.YAxes = YAxes != null && YAxes.Any() ? YAxes : new ICartesianAxis[] { new Axis() };
        _chart.LegendPosition = LegendPosition;
        if (LegendTextPaint != null) _chart.LegendTextPaint = LegendTextPaint;
        return _chart;
    }
}
