// Stand-in for SciChart's SciChart.Charting.ViewportManagers.IViewportManager (SciChart is not served): what
// decides the visible ranges of a surface's axes on each render pass.
using SciChart.Charting.Services;
using SciChart.Charting.Visuals.Axes;
using SciChart.Data.Model;

namespace SciChart.Charting.ViewportManagers
{
    public interface IViewportManager
    {
        IRange CalculateNewYRange(IAxis yAxis, RenderPassInfo renderPassInfo);
    }
}
