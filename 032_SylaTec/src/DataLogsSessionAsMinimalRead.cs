/*
 * Wraps a single data-log file as an IMinimalReader by parsing the whole file once in the
 * constructor. Later queries are answered from that parse result or from the file path. The one
 * device is the file name without its extension, and each series name serves as both the data type
 * and the file identifier. Date ranges, device names, multipliers and sparseness levels are
 * ignored, and byte-offset reading does nothing.
 */
using SciChart.Charting.Model.DataSeries;
using SyviMex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SylaTec
{
    public class DataLogsSessionAsMinimalRead : IMinimalReader
    {
        public string File { get; }

        DataLogViewer.DataReader Reader { get; }
        DataLogViewer.DataReaderFileReadResult ReadResult { get; set; }

        /// <summary>
        /// Reading happens eagerly here, so constructing the object costs a full parse of the file,
        /// and any exception from readWholeFile is thrown from the constructor.
        /// </summary>
        public DataLogsSessionAsMinimalRead(string sourceFile)
        {
            File = sourceFile;
            Reader = new DataLogViewer.DataReader();
            ReadResult = Reader.readWholeFile(File);
        }

        /// <summary>
        /// Produces one view per parsed series, with the series name as both filename and nicename,
        /// so LoadMeasurements can find the series by that name; device is ignored.
        /// </summary>
        public List<SyviMex.SylosLogFileReader.parameterDataView> GetDataTypes(string device)
        {
            var result = (from d in ReadResult.Values
                         select d.SeriesName)
                         .Select(d => new SyviMex.SylosLogFileReader.parameterDataView { dimensions = 0, filename = d, nicename = d, unit = "", YValueMultiplier = 1})
                         .ToList();

            return result;
        }

        public List<string> GetDevices()
        {
            // For example, "run7.log" gives the single device "run7".
            return new List<string>() { Path.GetFileNameWithoutExtension(File)};
        }

        public string GetLogFileName(DateTime time, string device, string file)
        {
            return File;
        }

        public DateTime? GetMaximumLogsTime(string device)
        {
            return ReadResult.MaxDateTime;
        }

        public DateTime? GetMinimumLogsTime(string device)
        {
            return ReadResult.MinDateTime;
        }

        /// <summary>
        /// Returns the first series whose name equals file, whatever the date range; an unknown
        /// name yields a new empty series instead of null.
        /// </summary>
        public XyDataSeries<DateTime, double> LoadMeasurements(DateTime fromDay, DateTime toDay, string device, string file, double yMultiplierMightBeIgnored)
        {
            return ReadResult.Values.FirstOrDefault(d => d.SeriesName == file) ?? new XyDataSeries<DateTime, double>();
        }

        public XyDataSeries<DateTime, double> LoadMeasurementsMaybeSparse(DateTime fromDay, DateTime toDay, string device, string file, double yMultiplierMightBeIgnored, int sparsinnesLevel)
        {
            return LoadMeasurements(fromDay, toDay, device, file, yMultiplierMightBeIgnored);           
        }

        /// <summary>
        /// Leaves data untouched and newOffset equal to offset, so incremental callers never see
        /// progress.
        /// </summary>
        public void readFile1DWithByteOffset(string filename, string device, string target, double yMultiplierMightBeIgnored, ref XyDataSeries<DateTime, double> data, long offset, out long newOffset)
        {
            newOffset = offset;
        }
    }
}
