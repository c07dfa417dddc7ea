using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Mint.Abstractions.Generic;
using Newtonsoft.Json;
using Utils;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// A curve of points over wavelength (Input) with a constant Offset added to its output.
    /// </summary>
    [DataContract]
    public abstract class CalibrationPositionCurveBase<T> : INotifyPropertyChanged where T : CurvePoint
    {
        /// <summary>
        /// Points closer than this in input form a step pair (a sliver segment).
        /// </summary>
        private const double StepPairWidth = 0.002;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected CalibrationPositionCurveBase()
        {
            Points.CollectionChanged += (s, e) => OnPropertyChanged(nameof(Range));
        }

        [DataMember]
        public FullyObservableCollection<T> Points { get; private set; } = new FullyObservableCollection<T>();

        [DataMember]
        public double Offset
        {
            get => _offset;
            set
            {
                if (_offset == value) return;
                _offset = value;
                OnPropertyChanged();
            }
        }
        private double _offset;

        /// <summary>
        /// The interaction holding this curve; set when the curve is added to it.
        /// </summary>
        [JsonIgnore]
        public Interaction ParentInteraction
        {
            get => _parentInteraction;
            set
            {
                if (ReferenceEquals(_parentInteraction, value)) return;
                _parentInteraction = value;
                OnPropertyChanged();
            }
        }
        private Interaction _parentInteraction;

        /// <summary>
        /// From the lowest to the highest input; empty without points.
        /// </summary>
        [JsonIgnore]
        public DoubleRange Range
        {
            get
            {
                if (Points.Count == 0)
                {
                    return DoubleRange.EmptyRange;
                }
                return new DoubleRange(Points.Min(d => d.Input), Points.Max(d => d.Input));
            }
        }

        /// <summary>
        /// The curve's output at the wavelength plus Offset; NaN outside the curve.
        /// </summary>
        public virtual double CalculateOutputWithOffset(double wavelength)
        {
            return Points.CalculateOutputAtSpecificWavelength(wavelength) + Offset;
        }

        /// <summary>
        /// Removes the points a stepped curve does not need: the first point of a step pair (a
        /// sliver less than 0.002 wide, as left by mirrored step curves) and step points that
        /// repeat the output already held. Without isForceSimplify this is done only when every
        /// segment of the curve is a step.
        /// </summary>
        public void MaybeSimplifyPointsCurve(bool isForceSimplify)
        {
            List<T> sorted = Points.OrderBy(d => d.Input).ToList();
            if (!isForceSimplify && sorted.Skip(1).Any(d => !IsStep(d)))
            {
                return;
            }

            bool removed = true;
            while (removed)
            {
                removed = false;
                for (int i = 0; i + 1 < sorted.Count; i++)
                {
                    bool sliver = IsStep(sorted[i + 1]) && sorted[i + 1].Input - sorted[i].Input < StepPairWidth;
                    if (sliver && (i == 0 || IsStep(sorted[i])))
                    {
                        sorted.RemoveAt(i);
                        removed = true;
                        break;
                    }
                }
            }

            for (int k = sorted.Count - 2; k >= 1; k--)
            {
                if (IsStep(sorted[k]) && IsStep(sorted[k + 1]) && sorted[k].Output == sorted[k - 1].Output)
                {
                    sorted.RemoveAt(k);
                }
            }

            foreach (T point in Points.Where(d => !sorted.Contains(d)).ToList())
            {
                Points.Remove(point);
            }
        }

        /// <summary>
        /// For a curve made only of steps, the wavelength ranges and the position (offset included)
        /// held over each; consecutive ranges of one position are merged, and the last point gives
        /// a range of its own input alone when its position differs. Empty when any segment is not
        /// a step.
        /// </summary>
        public List<Tuple<DoubleRange, double>> CheckIfCanBeConvertedToWavelengthRangePositons()
        {
            var ranges = new List<Tuple<DoubleRange, double>>();
            List<T> sorted = Points.OrderBy(d => d.Input).ToList();
            if (sorted.Count == 0 || sorted.Skip(1).Any(d => !IsStep(d)))
            {
                return ranges;
            }
            for (int k = 1; k < sorted.Count; k++)
            {
                AddOrExtend(ranges, sorted[k - 1].Input, sorted[k].Input, sorted[k - 1].Output + Offset);
            }
            T last = sorted[sorted.Count - 1];
            AddOrExtend(ranges, last.Input, last.Input, last.Output + Offset);
            return ranges;
        }

        private static void AddOrExtend(List<Tuple<DoubleRange, double>> ranges, double from, double to, double position)
        {
            if (ranges.Count > 0 && ranges[ranges.Count - 1].Item2 == position)
            {
                double start = ranges[ranges.Count - 1].Item1.From;
                ranges[ranges.Count - 1] = Tuple.Create(new DoubleRange(start, to), position);
                return;
            }
            ranges.Add(Tuple.Create(new DoubleRange(from, to), position));
        }

        private static bool IsStep(CurvePoint point)
        {
            return point.Function == CurveFunction.None || point.Function == CurveFunction.RightStep;
        }
    }
}
