// Stand-in for SciChart's SciChart.Charting.Model.AxisCollection (SciChart is not served): the axes of
// one side of a chart surface.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using SciChart.Charting.Visuals.Axes;

namespace SciChart.Charting.Model
{
    public class AxisCollection : ObservableCollection<IAxis>
    {
        public AxisCollection()
        {
        }

        public AxisCollection(IEnumerable<IAxis> axes) : base(axes)
        {
        }
    }
}
