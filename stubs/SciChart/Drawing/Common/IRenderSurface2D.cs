// Stand-in for SciChart's SciChart.Drawing.Common.IRenderSurface2D (SciChart is not served): a renderer a
// chart surface draws its series with.
namespace SciChart.Drawing.Common
{
    public interface IRenderSurface2D
    {
    }
}
