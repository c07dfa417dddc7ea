// Stand-in for SciChart's SciChart.Charting.Model.DataSeries.IDataSeries (SciChart is not served): the
// data behind a series, as viewport managers, hit tests and ZoomExtents read it.
using System.Collections;
using SciChart.Data.Model;

namespace SciChart.Charting.Model.DataSeries
{
    public interface IDataSeries
    {
        IList XValues { get; }
        IList YValues { get; }

        /// <summary>
        /// The X extent of the data; null when there is none.
        /// </summary>
        IRange XRange { get; }

        /// <summary>
        /// The Y extent of the data; null when there is none.
        /// </summary>
        IRange YRange { get; }

        IRange GetWindowedYRange(IRange xRange);
    }
}
