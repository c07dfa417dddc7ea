// Stand-in for SciChart's SciChart.Charting.Visuals.SciChartSurface (SciChart is not served): the chart
// control; it keeps the runtime licence key it is given and draws nothing.
using System.Windows.Controls;

namespace SciChart.Charting.Visuals
{
    public class SciChartSurface : Control
    {
        public static string RuntimeLicenseKey { get; private set; }

        public static void SetRuntimeLicenseKey(string key)
        {
            RuntimeLicenseKey = key;
        }
    }
}
