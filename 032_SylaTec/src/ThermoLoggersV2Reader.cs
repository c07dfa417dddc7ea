/*
 * Joins two readers behind one interface. Measurement series come from the remote reader and are
 * topped up with today's points from the local reader. Device lists, data types, log time bounds,
 * file names and byte-offset reads go to the local reader alone. The device list drops names
 * starting with "StableName" unless HideStableNameDevices is cleared.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using SciChart.Charting.Model.DataSeries;
using SyviMex;
using static SyviMex.SylosLogFileReader;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SylaTec
{
    /// <summary>
    /// Is subclassable, to provide more functionality (merging of two data layers with the same signature)
    /// </summary>
    [NotifyPropertyChanged]
    public class ThermoLoggersV2Reader : IMinimalReader, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is copied before the null check, so a subscriber leaving between the
            // check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Protected, so instances come from CreateFromRemoteAndLocal or from a subclass.
        /// </summary>
        protected ThermoLoggersV2Reader(IMinimalReader remote, IMinimalReader local)
        {
            this.remote = remote;
            this.local = local;
        }

        IMinimalReader Remote => remote;
        IMinimalReader Local => local;

        IMinimalReader remote, local;
        /// <summary>
        /// Starts true, so GetDevices filters by default.
        /// </summary>
        bool hideStableNameDevices = true;
        public bool HideStableNameDevices
        {
            get
            {
                return hideStableNameDevices;
            }

            set
            {
                hideStableNameDevices = value;
            }
        }

        public static ThermoLoggersV2Reader CreateFromRemoteAndLocal(IMinimalReader remoteSystemId, IMinimalReader localLogsPath)
        {
            return new ThermoLoggersV2Reader(remoteSystemId, localLogsPath);
        }

        public List<parameterDataView> GetDataTypes(string device)
        {
            return Local.GetDataTypes(device);
        }
        public List<string> GetDevices()
        {
            // A device is kept if its name does not start with "StableName", or if hiding is
            // turned off.
            return Local.GetDevices().Where(d => (!d.StartsWith("StableName")) || (!HideStableNameDevices)).ToList();
        }
        public string GetLogFileName(DateTime time, string device, string file)
        {
            return Local.GetLogFileName(time, device, file);
        }

        public DateTime? GetMaximumLogsTime(string device)
        {
            return Local.GetMaximumLogsTime(device);
        }
        public DateTime? GetMinimumLogsTime(string device)
        {
            return Local.GetMinimumLogsTime(device);
        }
        public XyDataSeries<DateTime, double> LoadMeasurements(DateTime fromDay, DateTime toDay, string device, string file, double yMultiplierMightBeIgnored)
        {
            return LoadMeasurementsMaybeSparse(fromDay, toDay, device, file, yMultiplierMightBeIgnored, 0);
        }
        public XyDataSeries<DateTime, double> LoadMeasurementsMaybeSparse(DateTime fromDay, DateTime toDay, string device, string file, double yMultiplierMightBeIgnored, int sparsinnesLevel)
        {
            XyDataSeries<DateTime, double> r = new XyDataSeries<DateTime, double>();
            XyDataSeries<DateTime, double> l = new XyDataSeries<DateTime, double>();
            r = Remote.LoadMeasurementsMaybeSparse(fromDay, toDay, device, file, yMultiplierMightBeIgnored, sparsinnesLevel);
            // Local data is read only when the requested range reaches today; otherwise l stays
            // empty and the remote series is returned unchanged.
            if (toDay.Date.Ticks >= DateTime.Now.Date.Ticks)
            {
                // The local read starts ten seconds after today's midnight, whatever fromDay was.
                l = Local.LoadMeasurementsMaybeSparse(DateTime.Now.Date.AddSeconds(10), toDay, device, file, yMultiplierMightBeIgnored, sparsinnesLevel);
            }
            
            if (l.Count == 0) return r;
            
            // If the remote series is empty, or ends before the local series begins, the whole
            // local series is appended.
            if (r.Count == 0 || (DateTime)r.XMax < (DateTime)l.XMin)
            {
                r.Append(l.XValues,l.YValues);
            }
            else
            {
                // The series overlap here. With local times 00:00:10, 00:01:10 and 00:02:10 and a
                // remote XMax of 00:01:10, RoundUp gives index 1 and restart becomes 3. So both
                // the matching point and the one after it are skipped.
                int restart = l.FindIndex(r.XMax, SciChart.Charting.Common.Extensions.SearchMode.RoundUp) + 2;
                // Nothing is appended when restart is 0 or at least the local count.
                if(restart!=0 && restart< l.Count) r.Append(l.XValues.Skip(restart), l.YValues.Skip(restart));
            }

            return r;
        }
        public   void readFile1DWithByteOffset(string filename, string device, string target, double yMultiplierMightBeIgnored, ref XyDataSeries<DateTime, double> data, long offset, out long newOffset)
        {
            Local.readFile1DWithByteOffset(filename, device, target, yMultiplierMightBeIgnored, ref data, offset, out newOffset);
        }



    }
}
