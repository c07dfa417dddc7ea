// Stand-in for SciChart's SciChart.Charting.Model.DataSeries.IDataSeries (SciChart is not served): the
// data behind a series, as viewport managers read it.
using System.Collections;
using SciChart.Data.Model;

namespace SciChart.Charting.Model.DataSeries
{
    public interface IDataSeries
    {
        IList XValues { get; }
        IRange GetWindowedYRange(IRange xRange);
    }
}
