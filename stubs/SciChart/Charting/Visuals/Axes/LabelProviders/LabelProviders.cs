// Stand-in for SciChart's label providers in SciChart.Charting.Visuals.Axes.LabelProviders (SciChart
// is not served): they turn an axis value into the text of its tick or cursor label.
using System;

namespace SciChart.Charting.Visuals.Axes.LabelProviders
{
    public interface ILabelProvider
    {
        void Init(IAxisCore parentAxis);
        string FormatLabel(IComparable dataValue);
        string FormatCursorLabel(IComparable dataValue);
    }

    public abstract class LabelProviderBase : ILabelProvider
    {
        public IAxisCore ParentAxis { get; private set; }

        public virtual void Init(IAxisCore parentAxis)
        {
            ParentAxis = parentAxis;
        }

        public virtual string FormatLabel(IComparable dataValue)
        {
            return dataValue?.ToString();
        }

        public virtual string FormatCursorLabel(IComparable dataValue)
        {
            return FormatLabel(dataValue);
        }
    }

    public class NumericLabelProvider : LabelProviderBase
    {
    }

    public class DateTimeLabelProvider : LabelProviderBase
    {
    }
}
