// Stand-in for SciChart's SciChart.Charting.Common.Extensions.SearchMode (SciChart is not served):
// how a data series' FindIndex treats an X value that is not in the series.
namespace SciChart.Charting.Common.Extensions
{
    public enum SearchMode
    {
        Exact,
        Nearest,
        RoundDown,
        RoundUp,
    }
}
