// Stand-in for SciChart's SciChart.Charting.Visuals.RenderableSeries.HeatmapColorPalette (SciChart is
// not served): the gradient that maps heatmap values from Minimum to Maximum onto colours.
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace SciChart.Charting.Visuals.RenderableSeries
{
    public class HeatmapColorPalette
    {
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 1;
        public ObservableCollection<GradientStop> GradientStops { get; set; } = new ObservableCollection<GradientStop>();
    }
}
