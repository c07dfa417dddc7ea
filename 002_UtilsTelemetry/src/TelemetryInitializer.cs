/*
 * Abstract base that wires Application Insights into an application: a subclass supplies the
 * release and dev instrumentation keys, a storage folder and a per-item callback. Either setup
 * method registers the common initializers and exception modules on TelemetryConfiguration.Active,
 * creates the folder, installs a ServerTelemetryChannel buffering to it, then sets the key.
 * DeleteOldTelemetryDataIfOverSize separately prunes the oldest buffered .trn files, at most once
 * every 15 days.
 */
using System;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using System.IO;

using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WindowsServer;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using System.Threading.Tasks;

namespace Utils.Telemetry
{
    public abstract class TelemetryInitializer
    {
        public abstract String ReleaseKey { get; }
        public abstract String DevKey { get; }
        public abstract void CustomTelemetryInitializion(ITelemetry telemetry);

        public abstract string TelemetryFolder { get; }
        /// <summary>
        /// Size cap for the buffered .trn files, 900 MB unless a subclass overrides it.
        /// </summary>
        protected virtual double MaxLocalSizeInMB { get { return 900; } }
        public async Task<bool> DeleteOldTelemetryDataIfOverSize(CancellationToken cancel)
        {
            return await DeleteOldTelemetryDataIfOverSize_Internal(TelemetryFolder, MaxLocalSizeInMB, cancel);
        }

        public virtual ITelemetryChannel SetupTelemetryForRelease()
        {
            ITelemetryChannel telemetryChanel = SetupTelemetryCommon(TelemetryFolder, (ITelemetry x) => { CustomTelemetryInitializion(x); });
            TelemetryConfiguration.Active.InstrumentationKey = ReleaseKey;
            return telemetryChanel;
        }
        public virtual ITelemetryChannel SetupTelemetryForDebug()
        {
            ITelemetryChannel telemetryChanel = SetupTelemetryCommon(TelemetryFolder, (ITelemetry x) => { CustomTelemetryInitializion(x); });
            TelemetryConfiguration.Active.InstrumentationKey = DevKey;
            return telemetryChanel;
        }
        /// <summary>
        /// Every call appends another set of initializers and modules to the shared active
        /// configuration, so calling setup twice registers them twice; the callback runs inside
        /// CommonInfoTelemetryInitializer after the common fields.
        /// </summary>
        protected virtual ITelemetryChannel SetupTelemetryCommon(string telemetryFolder, Action<ITelemetry> telemetryInitializer)
        {
            TelemetryConfiguration.Active.TelemetryInitializers.Add(new CommonInfoTelemetryInitializer(telemetryInitializer));
            TelemetryConfiguration.Active.TelemetryInitializers.Add(new AzureRoleEnvironmentTelemetryInitializer());
            TelemetryConfiguration.Active.TelemetryInitializers.Add(new DeviceTelemetryInitializer());

            var unhandledExceptionTelemetryModule = new UnhandledExceptionTelemetryModule();
            unhandledExceptionTelemetryModule.Initialize(TelemetryConfiguration.Active);

            var unobservedExceptionTelemetryModule = new UnobservedExceptionTelemetryModule();
            unobservedExceptionTelemetryModule.Initialize(TelemetryConfiguration.Active);

            // Created before the channel is pointed at it; CreateDirectory does nothing when the
            // folder already exists.
            System.IO.Directory.CreateDirectory(telemetryFolder);

            var telemetryChannel = new ServerTelemetryChannel { StorageFolder = telemetryFolder };
            telemetryChannel.Initialize(TelemetryConfiguration.Active);
            TelemetryConfiguration.Active.TelemetryChannel = telemetryChannel;
            return telemetryChannel;
        }

        /// <summary>
        /// Returns true only when a deletion pass ran and freed its full target; a missing folder,
        /// a recent check or a folder under the cap all return false.
        /// </summary>
        private static async Task<bool> DeleteOldTelemetryDataIfOverSize_Internal(string telemetryFolder, double maxSizeInMB, CancellationToken cancel)
        {
            if (!Directory.Exists(telemetryFolder))
            {
                return false;
            }

            string lastCheckFile = Path.Combine(telemetryFolder, "LastCheck");
            // The creation time of the empty LastCheck file throttles the scan: within 15 days of
            // it nothing is measured or deleted.
            if (File.Exists(lastCheckFile))
            {
                DateTimeOffset lastRun = File.GetCreationTimeUtc(lastCheckFile);
                if (((DateTime.UtcNow - lastRun).TotalDays) < 15)
                {
                    return false;
                }
            }


            DirectoryInfo dirInfo = new DirectoryInfo(telemetryFolder);
            long currentSize = dirInfo.EnumerateFiles("*.trn", SearchOption.TopDirectoryOnly).Sum(fi => fi.Length);
            if (currentSize > maxSizeInMB * 1024 * 1024)
            {
                // Deletes down to 75% of the cap; e.g. with the 900 MB default and 1000 MB
                // present, the target is 1000 - 675 = 325 MB.
                bool ret = await DeleteTelemetryData((long)(currentSize - maxSizeInMB * 0.75 * 1024 * 1024), dirInfo, currentSize, cancel);
                if (ret)
                {
                    // When deletion falls short the marker is left alone, so the next call scans
                    // again instead of waiting 15 days.
                    RecreateLastCheckFile(lastCheckFile);
                }
                return ret;
            }
            // set last check even if we didn't need to delete any data
            RecreateLastCheckFile(lastCheckFile);
            return false;
        }
        private static async Task<bool> DeleteTelemetryData(long bytesToDelete, DirectoryInfo dirInfo, long curentSize, CancellationToken cancel)
        {
            double bytesDeleted = 0;
            // Oldest files by creation time go first.
            List<FileInfo> files = dirInfo.EnumerateFiles("*.trn", SearchOption.TopDirectoryOnly).OrderBy(x => x?.CreationTimeUtc).ToList();
            // Deletion runs as a separate task; a file that cannot be deleted is skipped and not
            // counted, and cancellation is checked only after each attempt.
            await System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                for (int i = 0; i < files.Count; i++)
                {
                    long size = files[i].Length;
                    try
                    {
                        File.Delete(files[i].FullName);
                        bytesDeleted += size;
                    }
                    catch { }
                    if (bytesDeleted >= bytesToDelete || cancel.IsCancellationRequested)
                    {
                        break;
                    }
                }
            });

            return bytesDeleted >= bytesToDelete;
        }
        /// <summary>
        /// Deleting before writing produces a new file, whose creation time is what the 15-day
        /// check reads.
        /// </summary>
        private static void RecreateLastCheckFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.WriteAllText(path, "");
        }
    }
}
