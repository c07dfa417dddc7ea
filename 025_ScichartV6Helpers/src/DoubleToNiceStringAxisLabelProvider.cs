/*
 * Formats numeric axis and cursor labels through ToNiceString with a fixed count of significant
 * digits taken from NumberOfSignificantDigis. Init stores the parent axis. While the axis has no
 * visible range, the base NumericLabelProvider formats the value. Otherwise
 * ValueCalculationFunction, when set, transforms the value before formatting.
 */
using System;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Axes.LabelProviders;
using Utils;

namespace ScichartV6Helpers
{
    public class DoubleToNiceStringAxisLabelProvider : NumericLabelProvider
    {
        public int NumberOfSignificantDigis { get; set; } = 3;

        private IAxisCore Axis { get; set; }
        private double Diff => ((double)Axis.VisibleRange.Max - (double)Axis.VisibleRange.Min);

        public override void Init(IAxisCore parentAxis)
        {
            base.Init(parentAxis);
            this.Axis = parentAxis;
        }

        /// <summary>
        /// Optional mapping from the axis value to the displayed value. When it is null, tick and
        /// cursor labels both show the axis value unchanged.
        /// </summary>
        public Func<double, double> ValueCalculationFunction { get; set; }
        public override string FormatLabel(IComparable dataValue)
        {
            if (Axis.VisibleRange == null)
                return base.FormatLabel(dataValue);

            var value = (double)dataValue;

            if (ValueCalculationFunction != null)
                value = ValueCalculationFunction.Invoke(value);

            return ((double)value).ToNiceString(this.NumberOfSignificantDigis, true);
        }

        public override string FormatCursorLabel(IComparable dataValue)
        {
            if (Axis.VisibleRange == null)
                return base.FormatCursorLabel(dataValue);

            var value = (double)dataValue;

            if (ValueCalculationFunction != null)
                value = ValueCalculationFunction.Invoke(value);

            return ((double)value).ToNiceString(this.NumberOfSignificantDigis, true);
        }
    }
}
