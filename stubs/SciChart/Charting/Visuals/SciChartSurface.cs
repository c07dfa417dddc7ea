// Stand-in for SciChart's SciChart.Charting.Visuals.SciChartSurface (SciChart is not served): the chart
// control; it keeps the runtime licence key it is given, its X and Y axis, its series (which take the
// surface's axes) and its modifier, which it attaches and hands its mouse events to. ZoomExtents ranges
// the axes to the data. It draws nothing: its area only takes the mouse.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core.Framework;
using SciChart.Core.Utility.Mouse;
using SciChart.Data.Model;

namespace SciChart.Charting.Visuals
{
    public interface ISciChartSurface : IHitTestable
    {
        IAxis XAxis { get; set; }
        IAxis YAxis { get; set; }
        ObservableCollection<IRenderableSeries> RenderableSeries { get; }
        IChartModifierSurface ModifierSurface { get; }
        void ZoomExtents();
    }

    public partial class SciChartSurface : Control, ISciChartSurface
    {
        public static readonly DependencyProperty XAxisProperty =
            DependencyProperty.Register(nameof(XAxis), typeof(IAxis), typeof(SciChartSurface), new PropertyMetadata(null, OnAxisChanged));

        public static readonly DependencyProperty YAxisProperty =
            DependencyProperty.Register(nameof(YAxis), typeof(IAxis), typeof(SciChartSurface), new PropertyMetadata(null, OnAxisChanged));

        public static readonly DependencyProperty ChartModifierProperty =
            DependencyProperty.Register(nameof(ChartModifier), typeof(ChartModifierBase), typeof(SciChartSurface), new PropertyMetadata(null, OnChartModifierChanged));

        public static string RuntimeLicenseKey { get; private set; }

        /// <summary>
        /// Stores the key without checking it, unlike SciChart, which validates the licence key it
        /// is given.
        /// </summary>
        public static void SetRuntimeLicenseKey(string key)
        {
            RuntimeLicenseKey = key;
        }

        public SciChartSurface()
        {
            RenderableSeries.CollectionChanged += OnRenderableSeriesChanged;
        }

        public IAxis XAxis
        {
            get { return (IAxis)GetValue(XAxisProperty); }
            set { SetValue(XAxisProperty, value); }
        }

        public IAxis YAxis
        {
            get { return (IAxis)GetValue(YAxisProperty); }
            set { SetValue(YAxisProperty, value); }
        }

        public ChartModifierBase ChartModifier
        {
            get { return (ChartModifierBase)GetValue(ChartModifierProperty); }
            set { SetValue(ChartModifierProperty, value); }
        }

        public ObservableCollection<IRenderableSeries> RenderableSeries { get; } = new ObservableCollection<IRenderableSeries>();

        public IChartModifierSurface ModifierSurface { get; } = new ChartModifierSurface();

        /// <summary>
        /// Sets each axis' visible range to the extent of all series' data, widened by its GrowBy; an
        /// axis keeps its range while no series has data.
        /// </summary>
        public void ZoomExtents()
        {
            var data = RenderableSeries.Where(s => s?.DataSeries != null).Select(s => s.DataSeries).ToList();
            ZoomAxis(XAxis, data.Select(d => d.XRange));
            ZoomAxis(YAxis, data.Select(d => d.YRange));
        }

        public Point TranslatePoint(Point point, IHitTestable relativeTo)
        {
            return ChartModifierBase.Translate(this, point, relativeTo);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Background ?? Brushes.Transparent, null, new Rect(RenderSize));
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            ChartModifier?.OnModifierMouseDown(new ModifierMouseArgs(e.GetPosition(this), ToButtons(e.ChangedButton)));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var buttons = MouseButtons.None;
            if (e.LeftButton == MouseButtonState.Pressed)
                buttons |= MouseButtons.Left;
            if (e.MiddleButton == MouseButtonState.Pressed)
                buttons |= MouseButtons.Middle;
            if (e.RightButton == MouseButtonState.Pressed)
                buttons |= MouseButtons.Right;
            ChartModifier?.OnModifierMouseMove(new ModifierMouseArgs(e.GetPosition(this), buttons));
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            ChartModifier?.OnModifierMouseUp(new ModifierMouseArgs(e.GetPosition(this), ToButtons(e.ChangedButton)));
        }

        private static MouseButtons ToButtons(MouseButton button)
        {
            switch (button)
            {
                case MouseButton.Left:
                    return MouseButtons.Left;
                case MouseButton.Middle:
                    return MouseButtons.Middle;
                case MouseButton.Right:
                    return MouseButtons.Right;
                default:
                    return MouseButtons.None;
            }
        }

        private static void ZoomAxis(IAxis axis, System.Collections.Generic.IEnumerable<IRange> ranges)
        {
            var list = ranges.Where(r => r != null).ToList();
            if (axis == null || list.Count == 0)
                return;
            var min = list.Min(r => Convert.ToDouble(r.Min));
            var max = list.Max(r => Convert.ToDouble(r.Max));
            var diff = max - min;
            axis.VisibleRange = new DoubleRange(min - diff * (axis.GrowBy?.Min ?? 0), max + diff * (axis.GrowBy?.Max ?? 0));
        }

        /// <summary>
        /// The new axis learns its surface and side; series on the old axis move to the new one.
        /// </summary>
        private static void OnAxisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var surface = (SciChartSurface)d;
            var isX = e.Property == XAxisProperty;
            if (e.OldValue is AxisBase oldAxis && oldAxis.ParentSurface == surface)
                oldAxis.ParentSurface = null;
            if (e.NewValue is AxisBase newAxis)
            {
                newAxis.ParentSurface = surface;
                newAxis.IsXAxis = isX;
            }
            foreach (var series in surface.RenderableSeries.Where(s => s != null))
            {
                if (isX && (series.XAxis == null || series.XAxis == e.OldValue))
                    series.XAxis = (IAxis)e.NewValue;
                if (!isX && (series.YAxis == null || series.YAxis == e.OldValue))
                    series.YAxis = (IAxis)e.NewValue;
            }
        }

        private static void OnChartModifierChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (e.OldValue as ChartModifierBase)?.Detach();
            (e.NewValue as ChartModifierBase)?.Attach((SciChartSurface)d);
        }

        private void OnRenderableSeriesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems == null)
                return;
            foreach (IRenderableSeries series in e.NewItems)
            {
                if (series == null)
                    continue;
                if (series.XAxis == null)
                    series.XAxis = XAxis;
                if (series.YAxis == null)
                    series.YAxis = YAxis;
            }
        }
    }
}
