// Stand-in for SciChart's SciChart.Charting.Services.RenderPassInfo (SciChart is not served): the series
// taking part in one render pass, which viewport managers read to range the axes.
using SciChart.Charting.Visuals.RenderableSeries;

namespace SciChart.Charting.Services
{
    public interface IPointSeries
    {
        int Count { get; }
    }

    public struct RenderPassInfo
    {
        public IPointSeries[] PointSeries { get; set; }
        public IRenderableSeries[] RenderableSeries { get; set; }
    }
}
