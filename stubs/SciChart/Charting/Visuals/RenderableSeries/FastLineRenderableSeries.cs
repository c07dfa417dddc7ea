// Stand-in for SciChart's SciChart.Charting.Visuals.RenderableSeries.FastLineRenderableSeries (SciChart is not
// served): a series drawn as a line through its data points, with its stroke, on the axes named by XAxisId
// and YAxisId. It draws nothing.
using System.Windows.Media;
using SciChart.Charting.Visuals.Axes;

namespace SciChart.Charting.Visuals.RenderableSeries
{
    public class FastLineRenderableSeries : BaseRenderableSeries
    {
        public Color Stroke { get; set; } = Colors.Black;

        public int StrokeThickness { get; set; } = 1;

        public string XAxisId { get; set; } = AxisBase.DefaultAxisId;

        public string YAxisId { get; set; } = AxisBase.DefaultAxisId;
    }
}
