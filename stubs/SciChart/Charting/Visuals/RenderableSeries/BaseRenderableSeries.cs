// Stand-in for SciChart's renderable series in SciChart.Charting.Visuals.RenderableSeries (SciChart is
// not served): a series element with its data series and axes, the per-pass data a custom series draws
// from, and a hit test that finds the data point nearest a pixel. No render pass is run: it draws nothing.
using System;
using System.Windows;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Numerics.CoordinateCalculators;
using SciChart.Charting.Visuals.Axes;
using SciChart.Data.Model;
using SciChart.Drawing.Common;

namespace SciChart.Charting.Visuals.RenderableSeries
{
    public interface IRenderPassData
    {
        ICoordinateCalculator<double> XCoordinateCalculator { get; }
        ICoordinateCalculator<double> YCoordinateCalculator { get; }
        IndexRange PointRange { get; }
    }

    public struct HitTestInfo
    {
        public static readonly HitTestInfo Empty = new HitTestInfo { DataSeriesIndex = -1 };

        public bool IsHit { get; set; }
        public int DataSeriesIndex { get; set; }

        /// <summary>
        /// The X value of the point found; null when there is none.
        /// </summary>
        public IComparable XValue { get; set; }
    }

    public interface IHitTestProvider
    {
        HitTestInfo HitTest(Point rawPoint, bool interpolate = false);
    }

    public abstract class BaseRenderableSeries : FrameworkElement, IRenderableSeries
    {
        public static readonly DependencyProperty DataSeriesProperty =
            DependencyProperty.Register(nameof(DataSeries), typeof(IDataSeries), typeof(BaseRenderableSeries),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        protected BaseRenderableSeries()
        {
            HitTestProvider = new NearestPointHitTestProvider(this);
        }

        public IDataSeries DataSeries
        {
            get { return (IDataSeries)GetValue(DataSeriesProperty); }
            set { SetValue(DataSeriesProperty, value); }
        }

        public IAxis XAxis { get; set; }

        public IAxis YAxis { get; set; }

        public IHitTestProvider HitTestProvider { get; }

        /// <summary>
        /// How far, in pixels, a point may lie from the hit-tested pixel and still be hit.
        /// </summary>
        private const double HitTestRadius = 10;

        /// <summary>
        /// Hits the data point whose pixel lies nearest rawPoint (in the surface's pixels) within
        /// HitTestRadius; DataSeriesIndex is its index in the data series, XValue its X.
        /// </summary>
        private sealed class NearestPointHitTestProvider : IHitTestProvider
        {
            private readonly BaseRenderableSeries _series;

            public NearestPointHitTestProvider(BaseRenderableSeries series)
            {
                _series = series;
            }

            public HitTestInfo HitTest(Point rawPoint, bool interpolate = false)
            {
                var data = _series.DataSeries;
                if (data == null || _series.XAxis == null || _series.YAxis == null)
                    return HitTestInfo.Empty;
                var x = _series.XAxis.GetCurrentCoordinateCalculator();
                var y = _series.YAxis.GetCurrentCoordinateCalculator();
                var best = HitTestInfo.Empty;
                var bestDistance = double.PositiveInfinity;
                for (int i = 0; i < data.XValues.Count; i++)
                {
                    var pixel = new Point(x.GetCoordinate(Convert.ToDouble(data.XValues[i])), y.GetCoordinate(Convert.ToDouble(data.YValues[i])));
                    var distance = (pixel - rawPoint).Length;
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = new HitTestInfo { DataSeriesIndex = i, XValue = data.XValues[i] as IComparable };
                    }
                }
                best.IsHit = bestDistance <= HitTestRadius;
                return best;
            }
        }
    }

    /// <summary>
    /// A series that draws itself: Draw is called with the render context of a pass.
    /// </summary>
    public abstract class CustomRenderableSeries : BaseRenderableSeries
    {
        protected abstract void Draw(IRenderContext2D renderContext, IRenderPassData renderPassData);
    }
}
