using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Mint.Abstractions.Generic
{
    /// <summary>
    /// A closed range [From, To]. A range with a NaN end or with From &gt; To is empty; a range
    /// with From == To holds one point.
    /// </summary>
    [DataContract]
    public class DoubleRange : INotifyPropertyChanged
    {
        private double from;
        private double to;

        public DoubleRange()
        {
        }

        public DoubleRange(double from, double to)
        {
            this.from = from;
            this.to = to;
        }

        public static DoubleRange EmptyRange => new DoubleRange(double.NaN, double.NaN);

        [DataMember]
        public double From
        {
            get { return from; }
            set
            {
                if (from.Equals(value))
                    return;
                from = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Diff));
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(IsInfinite));
            }
        }

        [DataMember]
        public double To
        {
            get { return to; }
            set
            {
                if (to.Equals(value))
                    return;
                to = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Diff));
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(IsInfinite));
            }
        }

        public double Diff => To - From;

        public bool IsEmpty => double.IsNaN(From) || double.IsNaN(To) || From > To;

        public bool IsInfinite => double.IsInfinity(From) || double.IsInfinity(To);

        /// <summary>
        /// Both ends are inclusive.
        /// </summary>
        public bool IsValueInRange(double value)
        {
            return value >= From && value <= To;
        }

        /// <summary>
        /// The overlap of the two ranges; it is empty when they do not overlap.
        /// </summary>
        public DoubleRange FindIntersection(DoubleRange other)
        {
            if (IsEmpty || other.IsEmpty)
                return EmptyRange;
            return new DoubleRange(Math.Max(From, other.From), Math.Min(To, other.To));
        }

        /// <summary>
        /// What is left of this range once every non-empty range of toSubtract is cut out of it.
        /// The pieces keep the ends of the ranges that were cut out: [0, 10] minus [4, 5] gives
        /// [0, 4] and [5, 10].
        /// </summary>
        public List<DoubleRange> SubstractMultipleRanges(IEnumerable<DoubleRange> toSubtract)
        {
            var pieces = new List<DoubleRange>();
            if (IsEmpty)
                return pieces;
            pieces.Add(new DoubleRange(From, To));
            foreach (var cut in toSubtract.Where(d => !d.IsEmpty))
                pieces = pieces.SelectMany(d => d.Substract(cut)).ToList();
            return pieces;
        }

        private IEnumerable<DoubleRange> Substract(DoubleRange cut)
        {
            if (cut.To < From || cut.From > To)
            {
                yield return this;
                yield break;
            }
            if (cut.From > From)
                yield return new DoubleRange(From, cut.From);
            if (cut.To < To)
                yield return new DoubleRange(cut.To, To);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
