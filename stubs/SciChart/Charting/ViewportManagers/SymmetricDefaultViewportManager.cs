// Stand-in for SciChart (not served): a DefaultViewportManager whose Y range is symmetric about zero, as
// a chart of positions around a target (the quadrant view) needs.
using System;
using SciChart.Charting.Services;
using SciChart.Charting.Visuals.Axes;
using SciChart.Data.Model;

namespace SciChart.Charting.ViewportManagers
{
    public class SymmetricDefaultViewportManager : DefaultViewportManager
    {
        /// <summary>
        /// The range the default manager gives, widened to -m..m where m is its larger bound's size;
        /// none stays none.
        /// </summary>
        protected override IRange OnCalculateNewYRange(IAxis yAxis, RenderPassInfo renderPassInfo)
        {
            var range = base.OnCalculateNewYRange(yAxis, renderPassInfo);
            if (range == null)
                return null;
            var size = Math.Max(Math.Abs(Convert.ToDouble(range.Min)), Math.Abs(Convert.ToDouble(range.Max)));
            return new DoubleRange(-size, size);
        }
    }
}
