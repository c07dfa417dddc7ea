// Stand-in for SciChart's IAxis.AnimateVisibleRangeTo (SciChart is not served): nothing is drawn, so the
// axis takes the new visible range at once.
using System;
using SciChart.Data.Model;

namespace SciChart.Charting.Visuals.Axes
{
    public static class AxisAnimation
    {
        public static void AnimateVisibleRangeTo(this IAxis axis, IRange range, TimeSpan duration)
        {
            axis.VisibleRange = range;
        }
    }
}
