/*
 * Exposes thermo loggers found on the network as an IMinimalReader. ThermoLoggerLocator discovers
 * the devices, which are named "DeviceName Ip". The other methods map a device name back to its
 * IP, running discovery on first use, and then query ThermoLoggerParser. Data types are the sensor
 * names returned for the last five days, and measurements are the matching sensor's series for the
 * requested range. The log time range has no minimum and ends at the current time, and byte-offset
 * reading does nothing.
 */
using SciChart.Charting.Model.DataSeries;
using SyviMex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ThermoLogger;
using static ThermoLogger.ThermoLoggerLocator;

namespace SylaTec
{
    public class ThermoLoggerMinimalReader : IMinimalReader
    {
        ThermoLoggerParser Parser { get; }
        /// <summary>
        /// Lets MatchIP trigger discovery lazily once; an explicit GetDevices call rescans anyway
        /// and replaces FoundDevices.
        /// </summary>
        bool DevicesNotLocatedYet { get; set; } = true;
        List<ThermoLoggerLocator.ThermoLoggerInfo> FoundDevices { get; set; } = new List<ThermoLoggerLocator.ThermoLoggerInfo>();

        public ThermoLoggerMinimalReader()
        {
            Parser = new ThermoLoggerParser();
        }

        /// <summary>
        /// An unknown device gives an empty list; otherwise the last five days are read with the
        /// same flag that _LoadMeasurements passes for sparse loading.
        /// </summary>
        public List<SylosLogFileReader.parameterDataView> GetDataTypes(string device)
        {
            var deviceIp = MatchIP(device);
            if (deviceIp == null)
            {
                return new List<SylosLogFileReader.parameterDataView>();
            }
            return Parser.ReadDataInTimeRange(deviceIp, DateTime.Now.AddDays(-5), DateTime.Now, true)
                        .Select(d => new SylosLogFileReader.parameterDataView { dimensions = 0, filename = d.SensorName, nicename = d.SensorName, unit = "", YValueMultiplier = 1 })
                        .ToList();
        }

        IPAddress MatchIP(string deviceName)
        {
            if (DevicesNotLocatedYet)
            {
                GetDevices();
            }

            return FoundDevices.FirstOrDefault(d => (d.DeviceName + " " + d.Ip.ToString()) == deviceName)?.Ip;
        }

        /// <summary>
        /// Each call creates a new locator and rescans the network; the name format here must stay
        /// identical to the one MatchIP builds.
        /// </summary>
        public List<string> GetDevices()
        {
            var locator = new ThermoLoggerLocator();
            FoundDevices = locator.LocateDevices();
            DevicesNotLocatedYet = false;

            return FoundDevices.Select(d => d.DeviceName + " " + d.Ip.ToString()).ToList();                 
        }

        public string GetLogFileName(DateTime time, string device, string file)
        {
            // When the device is not found, a fixed literal address is passed to the parser in
            // place of null.
            var ip = MatchIP(device);
            if (ip == null)
            {
                ip = IPAddress.Parse("0.42.42.42");
            }

            return Parser.GetLogFileName(ip, time, false);
        }

        /// <summary>
        /// No stored range is consulted: the maximum is always the current time and the minimum is
        /// always null.
        /// </summary>
        public DateTime? GetMaximumLogsTime(string device)
        {            
            return DateTime.Now;
        }

        public DateTime? GetMinimumLogsTime(string device)
        {
            return null;
        }

        public XyDataSeries<DateTime, double> LoadMeasurements(DateTime fromDay, DateTime toDay, string device, string file, double yMultiplierMightBeIgnored)
        {
            return _LoadMeasurements(fromDay, toDay, device, file, false);
        }

        public XyDataSeries<DateTime, double> LoadMeasurementsMaybeSparse(DateTime fromDay, DateTime toDay, string device, string file, double yMultiplierMightBeIgnored, int sparsinnesLevel)
        {
            return _LoadMeasurements(fromDay, toDay, device, file, true);
        }

        /// <summary>
        /// Both public loaders route here and differ only in the sparse flag, while sparsinnesLevel
        /// and the multiplier are dropped. An unknown device or sensor yields a new empty series
        /// instead of null.
        /// </summary>
        private XyDataSeries<DateTime, double> _LoadMeasurements(DateTime fromDay, DateTime toDay, string device, string file, bool sparse)
        {
            var ip = MatchIP(device);
            if (ip == null)
            {
                return new XyDataSeries<DateTime, double>();
            }

            return Parser.ReadDataInTimeRange(ip, fromDay, toDay, sparse)
                        .FirstOrDefault(d => d.SensorName == file)
                        ?.Data ?? new XyDataSeries<DateTime, double>();
        }

        /// <summary>
        /// Does nothing except set newOffset to offset, leaving data unchanged.
        /// </summary>
        public void readFile1DWithByteOffset(string filename, string device, string target, double yMultiplierMightBeIgnored, ref XyDataSeries<DateTime, double> data, long offset, out long newOffset)
        {            
            newOffset = offset;
        }
    }
}
