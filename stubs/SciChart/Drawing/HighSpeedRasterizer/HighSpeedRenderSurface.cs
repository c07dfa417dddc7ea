// Stand-in for SciChart's SciChart.Drawing.HighSpeedRasterizer.HighSpeedRenderSurface (SciChart is not
// served): the software renderer a chart surface can be given. Nothing renders here.
using System.Windows;
using SciChart.Drawing.Common;

namespace SciChart.Drawing.HighSpeedRasterizer
{
    public class HighSpeedRenderSurface : FrameworkElement, IRenderSurface2D
    {
    }
}
