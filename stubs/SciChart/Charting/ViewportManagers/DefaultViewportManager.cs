// Stand-in for SciChart's SciChart.Charting.ViewportManagers.DefaultViewportManager (SciChart is not
// served): decides the visible range of a Y axis on each render pass.
using SciChart.Charting.Services;
using SciChart.Charting.Visuals.Axes;
using SciChart.Data.Model;

namespace SciChart.Charting.ViewportManagers
{
    public class DefaultViewportManager : IViewportManager
    {
        public IRange CalculateNewYRange(IAxis yAxis, RenderPassInfo renderPassInfo)
        {
            return OnCalculateNewYRange(yAxis, renderPassInfo);
        }

        /// <summary>
        /// Ranges the axis to its data unless its AutoRange is Never.
        /// </summary>
        protected virtual IRange OnCalculateNewYRange(IAxis yAxis, RenderPassInfo renderPassInfo)
        {
            return yAxis.AutoRange == AutoRange.Never ? yAxis.VisibleRange : yAxis.CalculateYRange(renderPassInfo);
        }
    }
}
