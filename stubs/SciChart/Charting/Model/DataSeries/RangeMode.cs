// Stand-in for SciChart's SciChart.Charting.Model.DataSeries.RangeMode (SciChart is not served): how a
// data series asks its surface to range the axes when it invalidates it.
namespace SciChart.Charting.Model.DataSeries
{
    public enum RangeMode
    {
        None,
        ZoomToFit
    }
}
