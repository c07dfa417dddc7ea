// Stand-in for SciChart's SciChart.Charting.Model.DataSeries.XyDataSeries (SciChart is not served):
// holds X/Y points in the order they are appended and searches them by X (sorted ascending). Its
// extents are read as doubles (a DateTime as its ticks). With a FifoCapacity it keeps only the newest
// points.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SciChart.Charting.Common.Extensions;
using SciChart.Data.Model;

namespace SciChart.Charting.Model.DataSeries
{
    public class XyDataSeries<TX, TY> : IDataSeries
        where TX : IComparable
        where TY : IComparable
    {
        private readonly List<TX> xValues = new List<TX>();
        private readonly List<TY> yValues = new List<TY>();

        public string SeriesName { get; set; }

        public int Count => xValues.Count;

        public int Capacity
        {
            get => xValues.Capacity;
            set { xValues.Capacity = value; yValues.Capacity = value; }
        }

        /// <summary>
        /// When set, appending beyond this many points drops the oldest ones.
        /// </summary>
        public int? FifoCapacity { get; set; }

        /// <summary>
        /// Points whose X does not grow (such as a parametric trace) are accepted; FindIndex needs
        /// sorted X.
        /// </summary>
        public bool AcceptsUnsortedData { get; set; }

        public IList<TX> XValues => xValues;

        public IList<TY> YValues => yValues;

        public IComparable XMin => Count == 0 ? null : (IComparable)xValues.Min();

        public IComparable XMax => Count == 0 ? null : (IComparable)xValues.Max();

        IList IDataSeries.XValues => xValues;

        IList IDataSeries.YValues => yValues;

        public IRange XRange => Count == 0 ? null : new DoubleRange(xValues.Min(v => ToDouble(v)), xValues.Max(v => ToDouble(v)));

        public IRange YRange => Count == 0 ? null : new DoubleRange(yValues.Min(v => ToDouble(v)), yValues.Max(v => ToDouble(v)));

        /// <summary>
        /// The Y extent of the points whose X lies within xRange (all points for a null range); null
        /// when no point does.
        /// </summary>
        public IRange GetWindowedYRange(IRange xRange)
        {
            double min = double.PositiveInfinity, max = double.NegativeInfinity;
            for (int i = 0; i < Count; i++)
            {
                if (xRange != null)
                {
                    var x = ToDouble(xValues[i]);
                    if (x < ToDouble(xRange.Min) || x > ToDouble(xRange.Max))
                        continue;
                }
                var y = ToDouble(yValues[i]);
                min = Math.Min(min, y);
                max = Math.Max(max, y);
            }
            return min > max ? null : new DoubleRange(min, max);
        }

        public IComparable LatestYValue => Count == 0 ? null : (IComparable)yValues[Count - 1];

        public void Append(TX x, TY y)
        {
            xValues.Add(x);
            yValues.Add(y);
            DropOverFifoCapacity();
        }

        public void Append(IEnumerable<TX> x, IEnumerable<TY> y)
        {
            var xs = x.ToList();
            var ys = y.ToList();
            if (xs.Count != ys.Count)
                throw new InvalidOperationException("X and Y values must have the same count.");
            xValues.AddRange(xs);
            yValues.AddRange(ys);
            DropOverFifoCapacity();
        }

        public void Clear()
        {
            xValues.Clear();
            yValues.Clear();
        }

        private void DropOverFifoCapacity()
        {
            var over = FifoCapacity.HasValue ? Count - FifoCapacity.Value : 0;
            if (over > 0)
            {
                xValues.RemoveRange(0, over);
                yValues.RemoveRange(0, over);
            }
        }

        public int FindIndex(IComparable x, SearchMode searchMode = SearchMode.Exact)
        {
            if (Count == 0)
                return -1;
            int index = xValues.BinarySearch((TX)x);
            if (index >= 0)
                return index;
            int next = ~index;
            switch (searchMode)
            {
                case SearchMode.RoundDown:
                    return next - 1;
                case SearchMode.RoundUp:
                    return next < Count ? next : -1;
                case SearchMode.Nearest:
                    if (next == 0) return 0;
                    if (next == Count) return Count - 1;
                    return Distance(xValues[next - 1], (TX)x) <= Distance(xValues[next], (TX)x) ? next - 1 : next;
                default:
                    return -1;
            }
        }

        private static double ToDouble(IComparable value)
        {
            if (value is DateTime date)
                return date.Ticks;
            if (value is TimeSpan span)
                return span.Ticks;
            return Convert.ToDouble(value);
        }

        private static double Distance(TX a, TX b)
        {
            if (a is DateTime da && b is DateTime db)
                return Math.Abs((da - db).Ticks);
            return Math.Abs(Convert.ToDouble(a) - Convert.ToDouble(b));
        }
    }
}
