/*
 * Turns a file upload job into an LZ4-compressed MessagePack payload plus a string metadata map.
 * Do picks a single-day or a multi-day path from the job's Interval, stores a fulfillment hash on
 * the job, and returns an empty payload and empty metadata when the filter already holds that hash
 * and the day or period is finished. The multi-day path builds one frame per day of the week,
 * month or year by cloning the job, and adds every frame to the package's Parts. FillActualData
 * puts either text bytes or millisecond offsets with values into each frame, depending on Version,
 * and DecimateData thins them when decimation is on.
 */
using MessagePack;
using SciChart.Charting.Model.DataSeries;
using SyviMex;
using SylaTec;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Utils;

namespace SylaTec
{
    internal class PrepareData
    {
        /// <summary>
        /// Written into every frame, and chooses between the text and the binary data format in
        /// FillActualData.
        /// </summary>
        FileDataUploadVersion Version { get; }
        IMinimalReader Reader { get; }

        public PrepareData(IMinimalReader reader, FileDataUploadVersion version)
        {
            this.Reader = reader;
            Version = version;
        }

        /// <summary>
        /// Sets job.Fullfills as a side effect, even when the job is skipped. An empty byte array
        /// with empty metadata means there is nothing to upload; intervals other than None, Week,
        /// Month and Year throw.
        /// </summary>
        public Tuple<byte[], Dictionary<string, string>> Do(FileUploadJob job, IFilter filter)
        {
            var now = DateTime.Now;

            switch (job.Interval)
            {
                case UploadJobInterval.None:
                    var data = PrepareFileDataForUpload(job);
                    
                    job.Fullfills = data.FullFillmentHashAsBase64();

                    // Only past days can be skipped: a job for today always goes on to
                    // BuildUploadPayload, whatever the filter says.
                    if (job.Day.Date != now.Date 
                    && filter.IsAlreadyAvailable(job.Fullfills))
                    {
                        return Tuple.Create(new byte[] { }, new Dictionary<string, string>());
                    }
                    return BuildUploadPayload(job, data);

                case UploadJobInterval.Week:
                case UploadJobInterval.Month:
                case UploadJobInterval.Year:
                    var multiFileData = PreparereMultiFileDataForUpload(job);
                   
                    job.Fullfills = multiFileData.FullFillmentHashAsBase64();

                    // A period that has not ended yet can still grow, so it bypasses the filter.
                    if (!IsPeriodRunning(job)
                    && filter.IsAlreadyAvailable(job.Fullfills))
                    {
                        return Tuple.Create(new byte[] { }, new Dictionary<string, string>());
                    }
                    return BuildMultiFileUploadPayload(job, multiFileData);

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The header is serialized before the loop, so it holds the package with the Parts it had
        /// on entry, while the returned payload is serialized after the loop and carries every
        /// day's frame.
        /// </summary>
        private Tuple<byte[], Dictionary<string, string>> BuildMultiFileUploadPayload(FileUploadJob upload, MultiFileDataForUpload data)
        {
            var package = LZ4MessagePackSerializer.Serialize(data);
            var metadata = new Dictionary<string, string>();

            //content
            metadata[FileDataForUpload.MetadataHeaderName] = Convert.ToBase64String(package);
            metadata[FileDataForUpload.MetadataHashedFullFillment] = upload.Fullfills;
            // The package stays temporary until its period has ended.
            var isTemporary = IsPeriodRunning(upload);
            metadata[FileDataForUpload.MetadataIsTemporary] = isTemporary ? "True" : "False";
            metadata["compression"] = "lz4";

            // Weeks start on Monday: a Wednesday (DayOfWeek 3) steps back 2 days, and a Sunday (0,
            // mapped to 7) steps back 6 days.
            var day = FirstDayOfInterval(upload.Day, upload.Interval);

            // For a 30-day month this runs for i = 0 to 29, giving one frame for each calendar
            // day, including days that have no file.
            for (int i = 0; i < DaysInInterval(day, upload.Interval); i++)
            {
                var anyDay = day.AddDays(i);

                // Each day gets its own copy of the job, so changing Day, LocalFile and the
                // decimation settings leaves the caller's job as it was.
                var cloned = upload.DeepCloneUsingJsonSerialization();
                cloned.Day = anyDay;

                cloned.LocalFile = Reader.GetLogFileName(anyDay, cloned.Target.Device, cloned.Target.Name);
                // A day with no log file still produces a frame, but PrepareFileDataForUpload
                // marks it IsEmptyFile and FillActualData leaves it without data.
                cloned.LocalFileExists = File.Exists(cloned.LocalFile);
                // Copies the package's forced uniform, one-in-20 decimation, so every day's data
                // is thinned the same way.
                cloned.DecimateDataTransform = data.SyncInfo.DecimateDataTransform;

                var frame = PrepareFileDataForUpload(cloned);

                // Only the side effect is used here: FillActualData fills the frame's data. The
                // per-day payload and metadata are discarded.
                BuildUploadPayload(cloned, frame);

                data.Parts.Add(frame);
            }

            var payload = LZ4MessagePackSerializer.Serialize(data);

            // "True" only when no part has a local file.
            metadata[FileDataForUpload.MetadataHashedIsEmpty] = (!data.Parts.Any(d => !d.IsEmptyFile)).ToString();

            return Tuple.Create(payload, metadata);
        }

        /// <summary>
        /// For Week the result keeps anyDay's time of day; for Month and Year it is midnight on the
        /// first day.
        /// </summary>
        private DateTime FirstDayOfInterval(DateTime anyDay, UploadJobInterval interval)
        {
            switch (interval)
            {
                case UploadJobInterval.None:
                    return anyDay;

                case UploadJobInterval.Week:
                    int dayOdWeek = (int)anyDay.DayOfWeek;

                    if (dayOdWeek == 0)
                    {
                        dayOdWeek = 7;
                    }
                    return anyDay.Subtract(TimeSpan.FromDays(dayOdWeek - 1));

                case UploadJobInterval.Month:
                    return new DateTime(anyDay.Year, anyDay.Month, 1);

                case UploadJobInterval.Year:
                    return new DateTime(anyDay.Year, 1, 1);
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// True until the last day of the job's week, month or year has passed.
        /// </summary>
        private bool IsPeriodRunning(FileUploadJob job)
        {
            var first = FirstDayOfInterval(job.Day.Date, job.Interval);
            // For a week starting on a Monday, first plus 7 days is the following Monday, so the
            // period counts as running while today is the Sunday or earlier.
            return first.AddDays(DaysInInterval(first, job.Interval)) > DateTime.Now.Date;
        }

        /// <summary>
        /// Month uses the month of anyDay; Year sums the twelve months, giving 365 or 366.
        /// </summary>
        private int DaysInInterval(DateTime anyDay, UploadJobInterval interval)
        {
            switch (interval)
            {
                case UploadJobInterval.None:
                    return 1;

                case UploadJobInterval.Week:
                    return 7;

                case UploadJobInterval.Month:
                    return DateTime.DaysInMonth(anyDay.Year, anyDay.Month);

                case UploadJobInterval.Year:
                    return Enumerable.Range(1, 12).Sum(d => DateTime.DaysInMonth(anyDay.Year, d));

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The header holds the frame serialized before FillActualData, so it never carries the
        /// file contents. When a local file exists the frame is serialized a second time with its
        /// data; otherwise the header bytes are reused as the payload.
        /// </summary>
        public Tuple<byte[], Dictionary<string, string>> BuildUploadPayload(FileUploadJob upload, FileDataForUpload data)
        {
            var msGenericFrame = LZ4MessagePackSerializer.Serialize(data);
            var metadata = new Dictionary<string, string>();

            //content
            metadata[FileDataForUpload.MetadataHeaderName] = Convert.ToBase64String(msGenericFrame);
            metadata[FileDataForUpload.MetadataHashedFullFillment] = upload.Fullfills;
            metadata[FileDataForUpload.MetadataHashedIsEmpty] = data.IsEmptyFile.ToString();

            var isTemporary = false;
            // Any other interval value leaves isTemporary false, because there is no default case.
            switch (upload.Interval)
            {
                case UploadJobInterval.None:
                    isTemporary = upload.Day.Date == DateTime.Now.Date;
                    break;
                case UploadJobInterval.Week:
                case UploadJobInterval.Month:
                case UploadJobInterval.Year:
                    isTemporary = IsPeriodRunning(upload);
                    break;
            }
           
            metadata[FileDataForUpload.MetadataIsTemporary] = isTemporary ? "True" : "False";
            metadata["compression"] = "lz4";

            FillActualData(upload, data);

            return Tuple.Create(
                upload.LocalFileExists ? LZ4MessagePackSerializer.Serialize(data) : msGenericFrame,
                metadata);
        }

        /// <summary>
        /// Leaves the target untouched when the job has no local file. Otherwise an unknown Version
        /// throws.
        /// </summary>
        private void FillActualData(FileUploadJob upload, FileDataForUpload target)
        {
            if (upload.LocalFileExists)
            {
                switch (target.Version)
                {
                    case FileDataUploadVersion.Msgpack_1:
                        target.TxtData = PrepareTxtDataForUpload(upload);
                        break;
                    case FileDataUploadVersion.Msgpack_2:
                        var (xOffsets, yValues) = PrepareBinaryDataForUpload(upload);
                        target.XOffsets = xOffsets;
                        target.YValues = yValues;
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }
        }

        private FileDataForUpload PrepareFileDataForUpload(FileUploadJob upload)
        {
            var data = new FileDataForUpload();
            data.Version = Version;
            data.SyncInfo = upload;

            data.IsEmptyFile = !upload.LocalFileExists;
            data.LocalTimeDateTicks = upload.Day.Ticks;
            // The offset is taken for the current moment, not for job.Day, so near a
            // daylight-saving change it can differ from the offset that applied on that day.
            data.LocalTimeOffsetHours = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalHours;
            data.UploadTimeUTCTicks = DateTime.UtcNow.Ticks;
            return data;
        }

        private MultiFileDataForUpload PreparereMultiFileDataForUpload(FileUploadJob upload)
        {
            var data = new MultiFileDataForUpload();
            // Works on a copy, so the forced decimation below stays inside the package and is
            // copied to each day's clone in BuildMultiFileUploadPayload.
            data.SyncInfo = upload.DeepCloneUsingJsonSerialization();
            data.UploadTimeUTCTicks = DateTime.UtcNow.Ticks;
            data.Interval = upload.Interval;
            // The package works on its own copy of the job, so every multi-day upload is thinned to
            // about one sample in 20 while the shared job keeps its own choice.
            data.SyncInfo.DecimateDataTransform = new DecimateDataTransform()
            {
                IsEnabled = true,
                IsExplicit = true,
                SparsingMode = DataSparsingMode.Uniform,
                SparsingRatio = 20
            };
            return data;
        }

        [Obsolete]
        private byte[] PrepareTxtDataForUpload(FileUploadJob job)
        {
            var file = job.LocalFile;

            // With decimation on, the samples are read, thinned and re-rendered as text lines.
            // Otherwise the raw file bytes are sent unchanged.
            if (job.DecimateDataTransform.IsEffectivelyEnabled)
            {
                var xyData = DecimateData(job, file, false);
                return GetBytesRepresentation(xyData);
            }

            return File.ReadAllBytes(file);
        }

        /// <summary>
        /// Each x value becomes milliseconds since midnight on the sample's own date. For example,
        /// 01:00:00.250 becomes 3,600,250. A full day stays below 86,400,000, which fits in an int.
        /// </summary>
        private Tuple<int[], double[]> PrepareBinaryDataForUpload(FileUploadJob job)
        {
            var file = job.LocalFile;

            if (job.DecimateDataTransform.IsEffectivelyEnabled)
            {
                var xyData = DecimateData(job, file, true);

                var newXOffsets = new int[xyData.Count];
                var newYValues = new double[xyData.Count];

                for (int i = 0; i < xyData.Count; i++)
                {
                    newXOffsets[i] = (int)(xyData.XValues[i].TimeOfDay.Ticks / TimeSpan.TicksPerMillisecond);
                    newYValues[i] = xyData.YValues[i];
                }
                return Tuple.Create(newXOffsets, newYValues);
            }
            else
            {
                var xyData = new XyDataSeries<DateTime, double>();
                // Reads the whole file from byte offset 0 into xyData.
                Reader.readFile1DWithByteOffset(
                    file, job.Target.Device, job.Target.Name, 1, ref xyData, 0, out long byteOffsetRead);

                var newXOffsets = new int[xyData.Count];
                var newYValues = new double[xyData.Count];

                for (int i = 0; i < xyData.Count; i++)
                {
                    newXOffsets[i] = (int)(xyData.XValues[i].TimeOfDay.Ticks / TimeSpan.TicksPerMillisecond);
                    newYValues[i] = xyData.YValues[i];
                }

                return Tuple.Create(newXOffsets, newYValues);
            }
        }

        /// <summary>
        /// Files larger than 100,000,000 bytes throw before anything is read. Smaller files are
        /// loaded whole and then thinned according to SparsingMode.
        /// </summary>
        private XyDataSeries<DateTime, double> DecimateData(FileUploadJob job, string file, bool leaveNans)
        {
            var fileInfo = new FileInfo(file);

            if (fileInfo.Length > 100 * 1000 * 1000)
            {
                throw new NotImplementedException("big file decimation not implemented");
            }

            var transform = job.DecimateDataTransform;

            var xyData = new XyDataSeries<DateTime, double>();

            Reader.readFile1DWithByteOffset(file, job.Target.Device, job.Target.Name, 1, ref xyData, 0, out var byteOffsetRead);

            var result = new XyDataSeries<DateTime, double>()
            {
                Capacity = 100 + xyData.Capacity / transform.SparsingRatio
            };

            switch (transform.SparsingMode)
            {
                case DataSparsingMode.Uniform:
                    // Starts at index 1 and steps by SparsingRatio. With ratio 20 it keeps indices
                    // 1, 21, 41 and so on.
                    int i = 1;
                    while (i < xyData.XValues.Count)
                    {
                        // The binary path (leaveNans true) keeps NaN samples; the text path drops
                        // them.
                        if (leaveNans || !double.IsNaN(xyData.YValues[i]))
                        {
                            result.Append(xyData.XValues[i], xyData.YValues[i]);
                        }

                        i += transform.SparsingRatio;
                    }

                    break;

                case DataSparsingMode.Smooth:
                    // Averages blocks of SparsingRatio values and stamps each block with the time
                    // of its first sample. With ratio 4, t = 1 averages indices 1 to 4 and t = 5
                    // averages indices 5 to 8. The bound stops ratio plus 3 before the end, so
                    // every block read stays in range.
                    for (int t = 1; t < xyData.XValues.Count - transform.SparsingRatio - 3; t += transform.SparsingRatio)
                    {
                        var y = 0d;

                        for (int i2 = 0; i2 < transform.SparsingRatio; i2++)
                        {
                            y += xyData.YValues[t + i2];
                        }

                        // A single NaN in a block makes the sum NaN, so the whole block is dropped
                        // unless leaveNans is true.
                        if (leaveNans || !double.IsNaN(y))
                        {
                            result.Append(xyData.XValues[t], y / transform.SparsingRatio);
                        }
                    }

                    break;

                default:
                    throw new NotImplementedException();
            }

            return result;
        }

        [Obsolete]
        private byte[] GetBytesRepresentation(XyDataSeries<DateTime, double> data)
        {
            // Sizes the builder up front at 49 characters per sample line.
            StringBuilder sb = new StringBuilder(data.XValues.Count * 49);

            for (int i = 0; i < data.XValues.Count; i++)
            {
                sb.AppendLine(MeasurementToString1D(data.XValues[i], data.YValues[i]));
            }

            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        [Obsolete]
        protected string MeasurementToString1D(DateTime timestamp, double value)
        {
            // Invariant culture keeps '.' as the decimal separator on any locale. For example,
            // value 1.5 renders as ",0D,1.500000000000E+000" after the timestamp.
            return timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                        + String.Format(",0D,{0}", value.ToString("E12", CultureInfo.InvariantCulture));
        }
    }
}
