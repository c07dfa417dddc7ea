// Stand-in for SciChart's SciChart.Core.Framework (SciChart is not served): an element that points can
// be translated to, such as a chart's modifier surface.
using System.Windows;

namespace SciChart.Core.Framework
{
    public interface IHitTestable
    {
        /// <summary>
        /// The point, given in this element's coordinates, in the other element's coordinates.
        /// </summary>
        Point TranslatePoint(Point point, IHitTestable relativeTo);
    }
}
