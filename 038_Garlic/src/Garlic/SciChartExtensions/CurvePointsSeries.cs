/*
 * A custom SciChart series that plots an observable, bindable collection of CurvePoint objects,
 * using each point's Input as x and its Output as y. Assigning PointsSource subscribes handlers to
 * the collection and to every point in it. Each addition, removal or point property change
 * rebuilds an XyDataSeries from the points sorted by Input and replaces SortedPoints. On every
 * render pass, Draw hands SortedPoints, the point size and three brushes to a Drawer. SortedPoints
 * is the state shared between the rebuild path and the draw path.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Mint.OpticalSystem;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Drawing.Common;
using Utils;

namespace Garlic.SciChartExtensions
{
    public class CurvePointsSeries : CustomRenderableSeries
    {

        /// <summary>
        /// Replaced with a new sorted list on each rebuild, so Draw always walks points in
        /// ascending Input order. It starts empty, so a render before any source is assigned has no
        /// points to paint.
        /// </summary>
        public System.Collections.Generic.List<CurvePoint> SortedPoints = new System.Collections.Generic.List<CurvePoint>();

        /// <summary>
        /// AffectsRender makes the chart redraw when a different collection is assigned. The change
        /// callback moves the event subscriptions from the old collection to the new one.
        /// </summary>
        public static readonly DependencyProperty PointsSourceDependencyProperty = DependencyProperty.Register(
            "PointsSource", typeof(FullyObservableCollection<CurvePoint>), typeof(CurvePointsSeries),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, PointsSourceChanged)
            );

        public FullyObservableCollection<CurvePoint> PointsSource
        {
            get { return (FullyObservableCollection<CurvePoint>)GetValue(PointsSourceDependencyProperty); }
            set { SetValue(PointsSourceDependencyProperty, value); }
        }

        /// <summary>
        /// Handlers are detached from the old collection and its points before any are attached to
        /// the new one, so a collection that has been swapped out no longer triggers rebuilds of
        /// this series. The series is rebuilt last from the new value.
        /// </summary>
        private static void PointsSourceChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            var thisSeries = (CurvePointsSeries)dependencyObject;
            var oldPointsSource = (FullyObservableCollection<CurvePoint>)args.OldValue;

            if (oldPointsSource != null)
            {
                oldPointsSource.CollectionChanged -= thisSeries.OldPointsSourceOnCollectionChanged;
                foreach (var pointDataModel in oldPointsSource)
                    pointDataModel.PropertyChanged -= thisSeries.PointDataModelOnPropertyChanged;
            }

            var newPointsSource = (FullyObservableCollection<CurvePoint>)args.NewValue;

            if (newPointsSource != null)
            {
                // The collection handler keeps the per-point subscriptions in step as items are
                // added or removed later.
                newPointsSource.CollectionChanged += thisSeries.OldPointsSourceOnCollectionChanged;
                foreach (var pointDataModel in newPointsSource)
                    pointDataModel.PropertyChanged += thisSeries.PointDataModelOnPropertyChanged;
            }

            // regenerate DataSeries based on new Points
            thisSeries.SetDataSeries(newPointsSource);
        }

        /// <summary>
        /// A change to any property of any point rebuilds the whole series. For example, editing
        /// one point's Input re-sorts every point.
        /// </summary>
        private void PointDataModelOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // regenerate DataSeries based on updated Points
            SetDataSeries(PointsSource);
        }

        /// <summary>
        /// Only Add and Remove attach or detach point handlers here. Every action, including Reset
        /// or Replace, still ends in a full rebuild.
        /// </summary>
        private void OldPointsSourceOnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                foreach (var item in args.NewItems)
                {
                    ((CurvePoint)item).PropertyChanged += PointDataModelOnPropertyChanged;
                }
            }

            if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                foreach (var item in args.OldItems)
                {
                    ((CurvePoint)item).PropertyChanged -= PointDataModelOnPropertyChanged;
                }
            }

            // regenerate DataSeries based on updated Points
            SetDataSeries(PointsSource);
        }

        /// <summary>
        /// OrderBy is a stable sort, so points with equal Input keep their collection order. For
        /// example, inputs 3, 1, 2 become 1, 2, 3 and are appended as x values, each paired with
        /// its Output as y. A null source leaves the data series null.
        /// </summary>
        private void SetDataSeries(System.Collections.Generic.IEnumerable<CurvePoint> pointDataModels)
        {
            SciChart.Charting.Model.DataSeries.XyDataSeries<double, double> xyDataSeries = null;
            if (pointDataModels != null)
            {
                xyDataSeries = new SciChart.Charting.Model.DataSeries.XyDataSeries<double, double>();

                // sort by x 
                SortedPoints = pointDataModels.OrderBy(i => i.Input).ToList();

                foreach (var point in SortedPoints)
                {
                    xyDataSeries.Append(point.Input, point.Output);
                }
            }

            // DataSeries is replaced as a whole rather than updated in place.
            SetValue(DataSeriesProperty, xyDataSeries);
        }

        /// <summary>
        /// Defaults are black points, deep sky blue for the selected point, size 8.0 and a black
        /// curve line. AffectsRender triggers a redraw whenever any of these change.
        /// </summary>
        public static readonly DependencyProperty PointColorDependencyProperty = DependencyProperty.Register(
            "PointColor", typeof(Brush), typeof(CurvePointsSeries), new FrameworkPropertyMetadata(new SolidColorBrush(Colors.Black), FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty SelectedPointColorDependencyProperty = DependencyProperty.Register(
            "SelectedPointColor", typeof(Brush), typeof(CurvePointsSeries), new FrameworkPropertyMetadata(new SolidColorBrush(Colors.DeepSkyBlue), FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty PointSizeDependencyProperty = DependencyProperty.Register(
            "PointSize", typeof(double), typeof(CurvePointsSeries), new FrameworkPropertyMetadata(8.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty CurveLineColorDependencyProperty = DependencyProperty.Register(
            "CurveLineColor", typeof(Brush), typeof(CurvePointsSeries), new FrameworkPropertyMetadata(new SolidColorBrush(Colors.Black), FrameworkPropertyMetadataOptions.AffectsRender));

        public Brush PointColor
        {
            get { return (Brush)GetValue(PointColorDependencyProperty); }
            set { SetValue(PointColorDependencyProperty, value); }
        }

        public double PointSize
        {
            get { return (double)GetValue(PointSizeDependencyProperty); }
            set { SetValue(PointSizeDependencyProperty, value); }
        }

        public Brush SelectedPointColor
        {
            get { return (Brush)GetValue(SelectedPointColorDependencyProperty); }
            set { SetValue(SelectedPointColorDependencyProperty, value); }
        }

        public Brush CurveLineColor
        {
            get { return (Brush)GetValue(CurveLineColorDependencyProperty); }
            set { SetValue(CurveLineColorDependencyProperty, value); }
        }

        /// <summary>
        /// Points are drawn from SortedPoints rather than from the data series, using a new Drawer
        /// built each pass with the current property values.
        /// </summary>
        protected override void Draw(IRenderContext2D renderContext, SciChart.Charting.Visuals.RenderableSeries.IRenderPassData renderPassData)
        {
            var pointDrawer = new Drawer(PointSize, PointColor, SelectedPointColor, CurveLineColor, renderContext, renderPassData);
            pointDrawer.Draw(SortedPoints);
        }
    }
}
