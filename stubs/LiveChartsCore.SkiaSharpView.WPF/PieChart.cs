// Stand-in for the LiveChartsCore.SkiaSharpView.WPF package's PieChart (the package is not served
// here): the chart is drawn through the served package's in-memory SKPieChart (see ChartControl).
using LiveChartsCore.SkiaSharpView.SKCharts;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class PieChart : ChartControl
{
    /// <summary>One in-memory chart per control, redrawn with the current values on each render.</summary>
    private readonly SKPieChart _chart = new();

    protected override InMemorySkiaSharpChart Prepare()
    {
        _chart.Series = Series!;
        _chart.LegendPosition = LegendPosition;
        if (LegendTextPaint != null) _chart.LegendTextPaint = LegendTextPaint;
        return _chart;
    }
}
