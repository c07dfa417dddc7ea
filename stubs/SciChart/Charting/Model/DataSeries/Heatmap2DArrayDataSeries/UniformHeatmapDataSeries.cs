// Stand-in for SciChart's SciChart.Charting.Model.DataSeries.Heatmap2DArrayDataSeries.UniformHeatmapDataSeries
// (SciChart is not served): a 2D array of Z values on a uniform X and Y grid (the first index is the Y
// row, the second the X column), and its surface, which it asks to range the axes when invalidated. It
// draws nothing.
using System;
using SciChart.Charting.Visuals;
using SciChart.Data.Model;

namespace SciChart.Charting.Model.DataSeries.Heatmap2DArrayDataSeries
{
    public class UniformHeatmapDataSeries<TX, TY, TZ>
        where TX : IComparable
        where TY : IComparable
        where TZ : IComparable
    {
        public UniformHeatmapDataSeries(TZ[,] zValues, TX xStart, TX xStep, TY yStart, TY yStep)
        {
            ZValues = zValues ?? throw new ArgumentNullException(nameof(zValues));
            XStart = xStart;
            XStep = xStep;
            YStart = yStart;
            YStep = yStep;
        }

        public TZ[,] ZValues { get; }

        public TX XStart { get; }

        public TX XStep { get; }

        public TY YStart { get; }

        public TY YStep { get; }

        public int ArrayWidth => ZValues.GetLength(1);

        public int ArrayHeight => ZValues.GetLength(0);

        /// <summary>
        /// The X extent of the columns, from the first column's X to the end of the last one.
        /// </summary>
        public IRange XRange => new DoubleRange(Convert.ToDouble(XStart), Convert.ToDouble(XStart) + Convert.ToDouble(XStep) * ArrayWidth);

        /// <summary>
        /// The Y extent of the rows, from the first row's Y to the end of the last one.
        /// </summary>
        public IRange YRange => new DoubleRange(Convert.ToDouble(YStart), Convert.ToDouble(YStart) + Convert.ToDouble(YStep) * ArrayHeight);

        /// <summary>
        /// The surface that shows the series; null while it is shown nowhere.
        /// </summary>
        public ISciChartSurface ParentSurface { get; set; }

        /// <summary>
        /// ZoomToFit ranges the surface's axes to the data; the stand-in surface draws nothing, so
        /// there is nothing else to redraw.
        /// </summary>
        public void InvalidateParentSurface(RangeMode rangeMode, bool hasDataChanged)
        {
            if (rangeMode == RangeMode.ZoomToFit && ParentSurface?.XAxis != null && ParentSurface.YAxis != null)
            {
                ParentSurface.XAxis.VisibleRange = XRange;
                ParentSurface.YAxis.VisibleRange = YRange;
            }
        }
    }
}
