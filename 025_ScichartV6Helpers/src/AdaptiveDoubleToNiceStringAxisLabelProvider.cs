/*
 * Formats numeric axis and cursor labels through ToNiceString with a digit count derived from the
 * visible range, so neighbouring ticks stay distinct when zoomed into a narrow band. Init stores
 * the parent axis. Each format call first maps the value through ValueCalculationFunction when it
 * is set. It then asks CalculateRequiredPrecision for a digit count from the current visible
 * minimum and maximum.
 */
using System;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Axes.LabelProviders;
using Utils;

namespace ScichartV6Helpers
{
    public class AdaptiveDoubleToNiceStringAxisLabelProvider : NumericLabelProvider
    {
        public int NumberOfSignificantDigisFallback { get; set; } = 3;

        private IAxisCore Axis { get; set; }
        private double Diff => ((double)Axis.VisibleRange.Max - (double)Axis.VisibleRange.Min);

        public override void Init(IAxisCore parentAxis)
        {
            base.Init(parentAxis);
            this.Axis = parentAxis;
        }

        /// <summary>
        /// Assumes 10 ticks and takes the larger of -log10(spacing/max) and -log10(spacing/min),
        /// plus one, rounded up. Example: min 1 and max 1.001 give spacing 0.0001 and logs near
        /// 4.0, so ceil(5.0004) = 6. Min 1 and max 2 give ceil(2.301) = 3. NaN, zero or infinite
        /// spans return the fallback, and so do results below the fallback or above 10.
        /// </summary>
        public int CalculateRequiredPrecision(double min, double max)
        {
            int numberOfSignificatDigis = NumberOfSignificantDigisFallback;

            var delta = max - min;

            var tickCount = 10;
            var tickDistance = delta / tickCount;

            if (double.IsNaN(delta) || delta == 0 || double.IsInfinity(delta))
                return numberOfSignificatDigis;

            // zoom to single value shows 10 numbers
            // tickDistance is relative to actual value
            // consider 1.234567890 and 1.000000001 will be the ticks, the main difference is at the 9th digit (or 10th, depening on rounding)

            var l = Math.Abs(Math.Log10(Math.Abs(tickDistance / max)));
            var h = Math.Abs(Math.Log10(Math.Abs(tickDistance / min)));

            var requiredDigits = (int)Math.Ceiling(Math.Max(l, h) + 1); // from 9.9 to 10.5 => between 9 and 10 precision is expcted, we add +1 just to be sure, since at 9th decimal can differ.

            if (requiredDigits < numberOfSignificatDigis || requiredDigits > 10)
                return numberOfSignificatDigis;

            return requiredDigits;
        }

        /// <summary>
        /// Optional mapping applied before formatting, the same way for tick and cursor labels. The
        /// precision still comes from the unmapped visible range.
        /// </summary>
        public Func<double, double> ValueCalculationFunction { get; set; }
        public override string FormatLabel(IComparable dataValue)
        {
            if (Axis.VisibleRange == null)
                return base.FormatLabel(dataValue);

            var value = (double)dataValue;

            if (ValueCalculationFunction != null)
                value = ValueCalculationFunction.Invoke(value);

            var req = CalculateRequiredPrecision((double)Axis.VisibleRange.Min, (double)Axis.VisibleRange.Max);

            return ((double)value).ToNiceString(req, true);
        }

        public override string FormatCursorLabel(IComparable dataValue)
        {
            if (Axis.VisibleRange == null)
                return base.FormatCursorLabel(dataValue);

            var value = (double)dataValue;

            if (ValueCalculationFunction != null)
                value = ValueCalculationFunction.Invoke(value);

            var req = CalculateRequiredPrecision((double)Axis.VisibleRange.Min, (double)Axis.VisibleRange.Max);

            return ((double)value).ToNiceString(req, true);
        }
    }
}
