/*
 * Registers the SciChart runtime license key through one static call on SciChartSurface.
 */
using SciChart.Charting.Visuals;

namespace ScichartV6Helpers
{
    public static class LicenseHelper
    {
        public static void SetRuntimeLicenseKey()
        {
            SciChartSurface.SetRuntimeLicenseKey("YOUR-SCICHART-RUNTIME-LICENSE-KEY");
        }
    }
}
