// Stand-in for SciChart's SciChart.Data.Model.IndexRange (SciChart is not served): a first..last pair
// of point indices, such as the points a render pass draws.
using System;

namespace SciChart.Data.Model
{
    public class IndexRange : IRange<int>
    {
        public IndexRange()
        {
        }

        public IndexRange(int min, int max)
        {
            Min = min;
            Max = max;
        }

        public int Min { get; set; }

        public int Max { get; set; }

        public int Diff => Max - Min;

        IComparable IRange.Min { get => Min; set => Min = Convert.ToInt32(value); }

        IComparable IRange.Max { get => Max; set => Max = Convert.ToInt32(value); }

        IComparable IRange.Diff => Diff;

        public override string ToString() => $"{Min}..{Max}";
    }
}
