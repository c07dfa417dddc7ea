// Stand-in for SciChart's SciChart.Charting.Visuals.Events.VisibleRangeChangedEventArgs (SciChart is
// not served): the old and new visible range of an axis.
using System;
using SciChart.Data.Model;

namespace SciChart.Charting.Visuals.Events
{
    public class VisibleRangeChangedEventArgs : EventArgs
    {
        public VisibleRangeChangedEventArgs(IRange oldVisibleRange, IRange newVisibleRange)
        {
            OldVisibleRange = oldVisibleRange;
            NewVisibleRange = newVisibleRange;
        }

        public IRange OldVisibleRange { get; }
        public IRange NewVisibleRange { get; }
    }
}
