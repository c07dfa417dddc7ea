/*
 * Reads measurement series for one system from blob storage and keeps a local file copy of blobs
 * whose upload metadata marks them as not temporary. BlobName builds every blob name. Download
 * looks in the system's cache folder before asking the storage helper. AppendDay and AppendFrame
 * decode an LZ4 MessagePack FileDataForUpload and append its points to a SciChart series. Daily
 * reads take one blob per day; sparse reads take one multi-part blob per month and filter its
 * parts by day, and device, file and day lists come from splitting listed blob names on '/'.
 */
using Caching;
using MessagePack;
using SciChart.Charting.Model.DataSeries;
using SyviMex;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SylaTec
{
    /// <summary>
    /// Reads the logs uploaded for one system: a blob per day and log file ("device/file/None/yyyy-MM-dd"),
    /// and the decimated packages of a period ("device/file/Month/yyyy-MM-01") for sparse reading.
    /// </summary>
    public class RemoteReader : IMinimalReader
    {
        /// <summary>
        /// Static, so every reader shares it; each system gets its own folder below it, named by
        /// SystemId.
        /// </summary>
        public static string CacheRoot { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache", "remote");

        public string SystemId { get; }
        public string FuncsPass { get; }
        AzureDataStorageHelper Storage { get; }
        string CacheDir => Path.Combine(CacheRoot, SystemId);
        /// <summary>
        /// Handed only to SylosLogFileReader.ReadFile1DInner, for frames of version Msgpack_1.
        /// </summary>
        double maxSecondsBetweenMeasurements = 80;

        public RemoteReader(string systemId, AzureDataStorageHelper storage, string funcsPass)
        {
            SystemId = systemId;
            Storage = storage;
            FuncsPass = funcsPass;
        }

        public static string BlobName(string device, string file, UploadJobInterval interval, DateTime day)
        {
            // The interval enum is written by name, so BlobName("dev", "t.log",
            // UploadJobInterval.Month, day) gives "dev/t.log/Month/" followed by the day as
            // yyyy-MM-dd in the invariant culture; DaysUploaded and the list methods split names
            // in this same layout.
            return device + "/" + file + "/" + interval + "/" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public void DeleteLocalCache()
        {
            if (Directory.Exists(CacheDir))
            {
                // Removes every cached blob of this system, so later reads go back to storage.
                Directory.Delete(CacheDir, true);
            }
        }

        byte[] Download(string blobName)
        {
            // Blob names hold '/', so the cached copy sits in nested folders below CacheDir that
            // mirror the name.
            var cached = Path.Combine(CacheDir, blobName);
            if (File.Exists(cached))
            {
                // A cached copy is used without contacting storage at all.
                return File.ReadAllBytes(cached);
            }

            var data = Storage.DownloadBlob(blobName, out var metadata);
            // Only blobs that no longer change are kept; today's uploads are fetched again.
            if (data != null && metadata.TryGetValue(FileDataForUpload.MetadataIsTemporary, out var temporary) && temporary == "False")
            {
                // Reached only when data came back and the IsTemporary metadata is exactly
                // "False"; a missing key or any other value leaves the blob uncached. The nested
                // folders of the name may not exist yet, hence the directory creation.
                Directory.CreateDirectory(Path.GetDirectoryName(cached));
                File.WriteAllBytes(cached, data);
            }
            // A null result is never cached, and callers treat it as no data.
            return data;
        }

        void AppendFrame(FileDataForUpload frame, string blobName, double yMultiplier, ref XyDataSeries<DateTime, double> data)
        {
            // Empty uploads add no points.
            if (frame.IsEmptyFile)
            {
                return;
            }

            if (frame.Version == FileDataUploadVersion.Msgpack_1)
            {
                using (var sr = new StreamReader(new MemoryStream(frame.TxtData)))
                {
                    // Msgpack_1 frames carry the log as text in TxtData, which SylosLogFileReader
                    // parses from offset 0 with the blob name as file name.
                    SylosLogFileReader.ReadFile1DInner(blobName, yMultiplier, ref data, 0, maxSecondsBetweenMeasurements, sr);
                }
            }
            else
            {
                // Other versions store each point as milliseconds after midnight of the frame's
                // local date, with the value at the same index of YValues; an offset of 3600000
                // becomes 01:00 of that day.
                var day = new DateTime(frame.LocalTimeDateTicks).Date;
                for (int i = 0; i < frame.XOffsets.Length; i++)
                {
                    // XOffsets sets the point count, so YValues must be at least as long; each
                    // stored value is scaled by yMultiplier here.
                    data.Append(day.AddMilliseconds(frame.XOffsets[i]), frame.YValues[i] * yMultiplier);
                }
            }
        }

        void AppendDay(string blobName, double yMultiplier, ref XyDataSeries<DateTime, double> data)
        {
            // A blob that is not there adds nothing, so days without uploads leave gaps instead of
            // failing.
            var bytes = Download(blobName);
            if (bytes != null)
            {
                AppendFrame(LZ4MessagePackSerializer.Deserialize<FileDataForUpload>(bytes), blobName, yMultiplier, ref data);
            }
        }

        public string GetLogFileName(DateTime time, string device, string file)
        {
            return BlobName(device, file, UploadJobInterval.None, time);
        }

        /// <summary>
        /// The offset counts points, not bytes, since a blob is decoded whole.
        /// </summary>
        public void readFile1DWithByteOffset(string filename, string device, string target, double yMultiplierMightBeIgnored, ref XyDataSeries<DateTime, double> data, long offset, out long newOffset)
        {
            // Each call decodes the whole day into a scratch series, then copies only the points
            // from the offset on.
            var day = new XyDataSeries<DateTime, double>();
            AppendDay(filename, yMultiplierMightBeIgnored, ref day);
            for (int i = (int)offset; i < day.Count; i++)
            {
                data.Append(day.XValues[i], day.YValues[i]);
            }
            // With offset 100 and 150 points in the day, points 100 to 149 are appended and
            // newOffset is 150; if the day holds fewer points than the offset, nothing is appended
            // and the offset is kept.
            newOffset = Math.Max(offset, day.Count);
        }

        public XyDataSeries<DateTime, double> LoadMeasurements(DateTime fromDay, DateTime toDay, string device, string file, double yMultiplierMightBeIgnored)
        {
            var result = new XyDataSeries<DateTime, double> { SeriesName = device + " " + Path.GetFileNameWithoutExtension(file) };
            // Inclusive of both days and by date only, so times of day are ignored; a fromDay
            // after toDay gives an empty series.
            for (DateTime t = fromDay.Date; t <= toDay.Date; t = t.AddDays(1))
            {
                AppendDay(GetLogFileName(t, device, file), yMultiplierMightBeIgnored, ref result);
            }
            return result;
        }

        public XyDataSeries<DateTime, double> LoadMeasurementsMaybeSparse(DateTime fromDay, DateTime toDay, string device, string file, double yMultiplierMightBeIgnored, int sparsinnesLevel)
        {
            // Only zero is tested; every other level reads the monthly packages.
            if (sparsinnesLevel == 0)
            {
                return LoadMeasurements(fromDay, toDay, device, file, yMultiplierMightBeIgnored);
            }

            var result = new XyDataSeries<DateTime, double> { SeriesName = device + " " + Path.GetFileNameWithoutExtension(file) };
            // Starts at the first of fromDay's month, so a range from the 20th of one month to the
            // 5th of the next reads two monthly blobs.
            for (var month = new DateTime(fromDay.Year, fromDay.Month, 1); month <= toDay.Date; month = month.AddMonths(1))
            {
                var blobName = BlobName(device, file, UploadJobInterval.Month, month);
                var bytes = Download(blobName);
                if (bytes == null)
                {
                    continue;
                }

                foreach (var part in LZ4MessagePackSerializer.Deserialize<MultiFileDataForUpload>(bytes).Parts)
                {
                    var day = new DateTime(part.LocalTimeDateTicks).Date;
                    // Monthly packages cover whole months, so parts outside the requested days are
                    // dropped.
                    if (day >= fromDay.Date && day <= toDay.Date)
                    {
                        AppendFrame(part, blobName, yMultiplierMightBeIgnored, ref result);
                    }
                }
            }

            // Without monthly packages in the range, the daily uploads are read in full.
            return result.Count > 0 ? result : LoadMeasurements(fromDay, toDay, device, file, yMultiplierMightBeIgnored);
        }

        public List<string> GetDevices()
        {
            // Lists every blob of the storage; the first name part is the device.
            return Storage.ListBlobs("").Select(n => n.Split('/')[0]).Distinct().ToList();
        }

        public List<SylosLogFileReader.parameterDataView> GetDataTypes(string device)
        {
            // The second name part is the log file; each entry gets neutral defaults: no unit,
            // multiplier 1, dimensions 0.
            return Storage.ListBlobs(device + "/").Select(n => n.Split('/')[1]).Distinct()
                .Select(f => new SylosLogFileReader.parameterDataView { dimensions = 0, filename = f, nicename = Path.GetFileNameWithoutExtension(f), unit = "", YValueMultiplier = 1 })
                .ToList();
        }

        List<DateTime> DaysUploaded(string device)
        {
            // Only four-part names of interval None count, so monthly packages add no days; a
            // fourth part that is not yyyy-MM-dd makes ParseExact throw.
            return Storage.ListBlobs(device + "/").Select(n => n.Split('/'))
                .Where(p => p.Length == 4 && p[2] == UploadJobInterval.None.ToString())
                .Select(p => DateTime.ParseExact(p[3], "yyyy-MM-dd", CultureInfo.InvariantCulture))
                .ToList();
        }

        public DateTime? GetMinimumLogsTime(string device)
        {
            var days = DaysUploaded(device);
            // Null when the device has no daily blobs; each call lists the device's blobs again.
            return days.Any() ? days.Min() : (DateTime?)null;
        }

        public DateTime? GetMaximumLogsTime(string device)
        {
            var days = DaysUploaded(device);
            return days.Any() ? days.Max() : (DateTime?)null;
        }
    }
}
