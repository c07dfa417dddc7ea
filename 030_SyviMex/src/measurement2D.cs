/*
 * Timestamped measurement that owns one XY data series of doubles, created empty at construction.
 */
using SciChart.Charting.Model.DataSeries;
using System;

namespace SyviMex
{
    public class measurement2D : IHaveTime
    {
        public DateTime                    time { get; set;}
        public XyDataSeries<double,double> data { get; set; }
        public measurement2D(DateTime time)
        {
            this.time = time;
            data = new XyDataSeries<double,double>();
        }
    }
}
