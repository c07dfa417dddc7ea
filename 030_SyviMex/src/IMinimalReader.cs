using SciChart.Charting.Model.DataSeries;

using System;
using System.Collections.Generic;

namespace SyviMex
{
    public interface IMinimalReader
    {
        string GetLogFileName(DateTime time, string device, string file);

        /// <summary>
        /// The reader stores its resume position in newOffset; the multiplier may be ignored.
        /// </summary>
        void readFile1DWithByteOffset(string filename, string device, string target, double yMultiplierMightBeIgnored, ref XyDataSeries<DateTime, double> data, long offset, out long newOffset);

        /// <summary>
        /// loads all measurments 
        /// </summary>
        XyDataSeries<DateTime, double> LoadMeasurements(DateTime fromDay, DateTime toDay, string device, string file, double yMultiplierMightBeIgnored);

        /// <summary>
        /// Loads all measurements if sparsinnesLevel==0, possibly takes the 1st out of 10, 100 or thousand measurements if sparses is larger than 0
        /// </summary>
        XyDataSeries<DateTime, double> LoadMeasurementsMaybeSparse(DateTime fromDay, DateTime toDay, string device, string file, double yMultiplierMightBeIgnored, int sparsinnesLevel);

        /// <summary>
        /// Returns file names
        /// </summary>
        List<string> GetDevices();

        List<SylosLogFileReader.parameterDataView> GetDataTypes(string device);

        /// <summary>
        /// Returns null when the device has no logs.
        /// </summary>
        DateTime? GetMinimumLogsTime(string device);

        DateTime? GetMaximumLogsTime(string device);
    }
}
