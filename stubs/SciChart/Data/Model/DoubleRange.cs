// Stand-in for SciChart's SciChart.Data.Model ranges (SciChart is not served): IRange, IRange<T> and
// DoubleRange, a Min..Max pair such as an axis' visible range. Free of WPF types.
using System;

namespace SciChart.Data.Model
{
    public interface IRange
    {
        IComparable Min { get; set; }
        IComparable Max { get; set; }
        IComparable Diff { get; }
    }

    public interface IRange<T> : IRange where T : IComparable
    {
        new T Min { get; set; }
        new T Max { get; set; }
        new T Diff { get; }
    }

    public class DoubleRange : IRange<double>
    {
        public DoubleRange()
        {
        }

        public DoubleRange(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; set; }

        public double Max { get; set; }

        public double Diff => Max - Min;

        IComparable IRange.Min { get => Min; set => Min = Convert.ToDouble(value); }

        IComparable IRange.Max { get => Max; set => Max = Convert.ToDouble(value); }

        IComparable IRange.Diff => Diff;

        public override string ToString() => $"{Min}..{Max}";
    }
}
