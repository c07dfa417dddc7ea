// Stand-in for SciChart's axes in SciChart.Charting.Visuals.Axes (SciChart is not served): the axis
// interfaces and a NumericAxis control that holds its settings and visible range, and maps data values
// onto the pixels of the surface it belongs to. It draws nothing.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SciChart.Charting.Numerics.CoordinateCalculators;
using SciChart.Charting.Numerics.TickProviders;
using SciChart.Charting.Services;
using SciChart.Charting.Visuals.Axes.LabelProviders;
using SciChart.Charting.Visuals.Events;
using SciChart.Data.Model;

namespace SciChart.Charting.Visuals.Axes
{
    public enum AutoRange
    {
        Once,
        Always,
        Never,
    }

    public enum AxisAlignment
    {
        Default,
        Left,
        Right,
        Top,
        Bottom,
    }

    public interface IAxisParams
    {
        IRange VisibleRange { get; }
    }

    public interface IAxisCore : IAxisParams
    {
        new IRange VisibleRange { get; set; }
    }

    public interface IAxis : IAxisCore
    {
        string Id { get; set; }
        AutoRange AutoRange { get; set; }
        IRange<double> GrowBy { get; set; }
        Visibility Visibility { get; set; }
        event EventHandler<VisibleRangeChangedEventArgs> VisibleRangeChanged;
        IRange CalculateYRange(RenderPassInfo renderPassInfo);
        ICoordinateCalculator<double> GetCurrentCoordinateCalculator();
    }

    public abstract class AxisBase : Control, IAxis
    {
        private IRange visibleRange;

        public const string DefaultAxisId = "DefaultAxisId";

        public string Id { get; set; } = DefaultAxisId;
        public string AxisTitle { get; set; }
        public AxisAlignment AxisAlignment { get; set; }
        public AutoRange AutoRange { get; set; } = AutoRange.Once;
        public IRange<double> GrowBy { get; set; }
        public bool DrawMajorBands { get; set; }
        public ITickProvider TickProvider { get; set; }
        public ILabelProvider LabelProvider { get; set; }

        public IRange VisibleRange
        {
            get => visibleRange;
            set
            {
                var old = visibleRange;
                visibleRange = value;
                VisibleRangeChanged?.Invoke(this, new VisibleRangeChangedEventArgs(old, value));
            }
        }

        IRange IAxisParams.VisibleRange => VisibleRange;

        /// <summary>
        /// Set by the surface the axis is an X or a Y axis of.
        /// </summary>
        public bool IsXAxis { get; internal set; }

        internal SciChartSurface ParentSurface { get; set; }

        public event EventHandler<VisibleRangeChangedEventArgs> VisibleRangeChanged;

        /// <summary>
        /// The Y extent of the series' data inside their X axes' visible ranges, widened by GrowBy;
        /// the visible range when there is no data.
        /// </summary>
        public IRange CalculateYRange(RenderPassInfo renderPassInfo)
        {
            var ranges = (renderPassInfo.RenderableSeries ?? new RenderableSeries.IRenderableSeries[0])
                .Where(s => s?.DataSeries != null && s.XAxis != null)
                .Select(s => s.DataSeries.GetWindowedYRange(s.XAxis.VisibleRange))
                .Where(r => r != null)
                .ToList();
            if (ranges.Count == 0)
                return VisibleRange;
            var min = ranges.Min(r => Convert.ToDouble(r.Min));
            var max = ranges.Max(r => Convert.ToDouble(r.Max));
            var diff = max - min;
            return new DoubleRange(min - diff * (GrowBy?.Min ?? 0), max + diff * (GrowBy?.Max ?? 0));
        }

        /// <summary>
        /// Maps the visible range (0..10 while it has none) linearly onto the surface's width for an X
        /// axis, left to right, or its height for a Y axis, bottom to top.
        /// </summary>
        public virtual ICoordinateCalculator<double> GetCurrentCoordinateCalculator()
        {
            var range = VisibleRange ?? new DoubleRange(0, 10);
            var length = ParentSurface == null ? 0 : IsXAxis ? ParentSurface.ActualWidth : ParentSurface.ActualHeight;
            return new LinearCoordinateCalculator(Convert.ToDouble(range.Min), Convert.ToDouble(range.Max), length, !IsXAxis);
        }
    }

    public class NumericAxis : AxisBase
    {
    }
}
