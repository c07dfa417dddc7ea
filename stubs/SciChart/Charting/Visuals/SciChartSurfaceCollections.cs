// Stand-in for SciChart's SciChart.Charting.Visuals.SciChartSurface (SciChart is not served): the surface's
// several X and Y axes, its annotations and its render surface. An axis added to XAxes or YAxes learns its
// surface and side; the first of each side is the surface's XAxis or YAxis when it has none.
using System.Collections.Specialized;
using System.Windows;
using SciChart.Charting.Model;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Drawing.Common;

namespace SciChart.Charting.Visuals
{
    public partial class SciChartSurface
    {
        public static readonly DependencyProperty RenderSurfaceProperty =
            DependencyProperty.Register(nameof(RenderSurface), typeof(IRenderSurface2D), typeof(SciChartSurface), new PropertyMetadata(null));

        private AxisCollection xAxes;
        private AxisCollection yAxes;

        public IRenderSurface2D RenderSurface
        {
            get { return (IRenderSurface2D)GetValue(RenderSurfaceProperty); }
            set { SetValue(RenderSurfaceProperty, value); }
        }

        public AxisCollection XAxes => xAxes ?? (xAxes = CreateAxes(true));

        public AxisCollection YAxes => yAxes ?? (yAxes = CreateAxes(false));

        public AnnotationCollection Annotations { get; } = new AnnotationCollection();

        private AxisCollection CreateAxes(bool isX)
        {
            var axes = new AxisCollection();
            axes.CollectionChanged += (s, e) => OnAxesChanged(e, isX);
            return axes;
        }

        private void OnAxesChanged(NotifyCollectionChangedEventArgs e, bool isX)
        {
            if (e.NewItems == null)
                return;
            foreach (IAxis axis in e.NewItems)
            {
                if (axis is AxisBase axisBase)
                {
                    axisBase.ParentSurface = this;
                    axisBase.IsXAxis = isX;
                }
                if (isX && XAxis == null)
                    XAxis = axis;
                if (!isX && YAxis == null)
                    YAxis = axis;
            }
        }
    }
}
