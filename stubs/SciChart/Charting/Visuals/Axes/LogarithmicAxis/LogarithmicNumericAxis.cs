// Stand-in for SciChart's SciChart.Charting.Visuals.Axes.LogarithmicAxis.LogarithmicNumericAxis
// (SciChart is not served): a numeric axis that is drawn on a log scale.
namespace SciChart.Charting.Visuals.Axes.LogarithmicAxis
{
    public class LogarithmicNumericAxis : NumericAxis
    {
        public double LogarithmicBase { get; set; } = 10;
    }
}
