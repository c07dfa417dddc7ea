using SciChart.Charting.Model.DataSeries;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DataLogViewer
{
    public class DataReaderFileReadResult
    {
        /// <summary>
        /// One series per logged column, named after the column.
        /// </summary>
        public List<XyDataSeries<DateTime, double>> Values { get; } = new List<XyDataSeries<DateTime, double>>();
        public DateTime? MinDateTime { get; set; }
        public DateTime? MaxDateTime { get; set; }
    }

    /// <summary>
    /// Reads a data-logger session file: a tab-separated header "Time" followed by the column names,
    /// then one line per sample, the time as "yyyy-MM-dd HH:mm:ss.fff" followed by the values.
    /// </summary>
    public class DataReader
    {
        public DataReaderFileReadResult readWholeFile(string file)
        {
            var result = new DataReaderFileReadResult();
            using (var reader = new StreamReader(file))
            {
                var header = reader.ReadLine();
                if (header == null)
                {
                    return result;
                }

                result.Values.AddRange(header.Split('\t').Skip(1).Select(n => new XyDataSeries<DateTime, double> { SeriesName = n }));
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var cells = line.Split('\t');
                    var values = new double[cells.Length - 1];
                    // A line that does not hold a time and one number per column is skipped.
                    if (cells.Length != result.Values.Count + 1
                        || !DateTime.TryParse(cells[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
                        || Enumerable.Range(1, values.Length).Any(i => !double.TryParse(cells[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i - 1])))
                    {
                        continue;
                    }

                    for (int i = 0; i < values.Length; i++)
                    {
                        result.Values[i].Append(time, values[i]);
                    }
                    if (result.MinDateTime == null || time < result.MinDateTime)
                    {
                        result.MinDateTime = time;
                    }
                    if (result.MaxDateTime == null || time > result.MaxDateTime)
                    {
                        result.MaxDateTime = time;
                    }
                }
            }
            return result;
        }
    }
}
