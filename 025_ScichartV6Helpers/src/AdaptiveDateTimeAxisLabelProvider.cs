/*
 * Formats DateTime axis labels with a pattern chosen from the width of the axis's visible range,
 * so wide ranges show only month and day and narrow ones show down to milliseconds. Init stores
 * the parent axis, and both format methods read it on every call through Diff, so Init must run
 * before any label is formatted.
 */
using System;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Axes.LabelProviders;

namespace ScichartV6Helpers
{
    public class AdaptiveDateTimeAxisLabelProvider : DateTimeLabelProvider
    {
        private IAxisCore Axis { get; set; }
        private TimeSpan Diff => ((DateTime)Axis.VisibleRange.Max - (DateTime)Axis.VisibleRange.Min);

        public override void Init(IAxisCore parentAxis)
        {
            base.Init(parentAxis);
            this.Axis = parentAxis;
        }

        public override string FormatLabel(IComparable dataValue)
        {
            if (Axis.VisibleRange == null)
                return base.FormatLabel(dataValue);

            var dt = (DateTime)dataValue;
            // Thresholds are strict, so a range of exactly 10 days falls to the next branch.
            // Example: a 3-day range is above 1 day but not above 10, so labels show month-day
            // plus hours and minutes.
            if (Diff > new TimeSpan(10, 0, 0, 0))
            {
                return dt.ToString("MM-dd");
            }
            else if (Diff > new TimeSpan(1, 0, 0, 0))
            {
                return dt.ToString("MM-dd HH:mm");
            }
            else if (Diff > new TimeSpan(0, 1, 0, 0))
            {
                return dt.ToString("dd HH:mm");
            }
            else if (Diff > new TimeSpan(0, 0, 0, 5))
            {
                return dt.ToString("HH:mm:ss");
            }
            else
            {
                return dt.ToString("HH:mm:ss.fff");
            }
        }

        public override string FormatCursorLabel(IComparable dataValue)
        {
            if (Axis.VisibleRange == null)
                return base.FormatCursorLabel(dataValue);

            var dt = (DateTime)dataValue;
            // Cursor labels switch pattern only at 5 seconds.
            if (Diff < new TimeSpan(0, 0, 0, 5))
            {
                return dt.ToString("HH:mm:ss.fff");
            }
            else
            {
                return dt.ToString("MM-dd HH:mm:ss");
            }
        }
    }
}
