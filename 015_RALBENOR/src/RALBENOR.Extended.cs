/*
 * Gives OxyPlot's Avalonia wrapper a custom linear axis whose major labels sit at five fixed
 * values from 0 to 255, while the base axis still computes the tick marks.
 */
using System.Collections.Generic;
using OxyPlot.Axes;
using AvaloniaLinearAxis = OxyPlot.Avalonia.LinearAxis;

internal class BarControl : AvaloniaLinearAxis
{
    public BarControl()
    {
        InternalAxis = new BarAxis();
    }
}

internal class BarAxis : LinearAxis
{
    /// <summary>
    /// The base call fills all three out lists first. Only the label list is then replaced, so
    /// labels stay fixed whatever the axis range or zoom.
    /// </summary>
    public override void GetTickValues(
        out IList<double> majorLabelValues,
        out IList<double> majorTickValues,
        out IList<double> minorTickValues
    )
    {
        // Standard ticks from base class
        base.GetTickValues(out majorLabelValues, out majorTickValues, out minorTickValues);

        // Now FORCE specific values ONLY
        majorLabelValues = new List<double> { 0, 63, 127, 191, 255 };
    }
}
