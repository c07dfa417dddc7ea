// Stand-in for SciChart's SciChart.Charting.Visuals.RenderableSeries.IRenderableSeries (SciChart is not
// served): a drawn series, its data, its axes and its hit test.
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.Axes;

namespace SciChart.Charting.Visuals.RenderableSeries
{
    public interface IRenderableSeries
    {
        IDataSeries DataSeries { get; set; }
        IAxis XAxis { get; set; }
        IAxis YAxis { get; set; }
        IHitTestProvider HitTestProvider { get; }
    }
}
