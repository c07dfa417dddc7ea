using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DataLogViewer
{
    /// <summary>
    /// Tells a viewer that the file it shows has new lines, so it need not watch the file itself.
    /// </summary>
    public interface IFileChangedNotifier
    {
        event EventHandler FileChanged;
    }

    /// <summary>
    /// Writes samples to a session file in the format DataReader reads: a tab-separated header
    /// "Time" followed by the column names, then one line per sample, the time as
    /// "yyyy-MM-dd HH:mm:ss.fff" followed by the values. Each sample is written as it arrives.
    /// </summary>
    public class dataLogger : IFileChangedNotifier
    {
        public const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        public event EventHandler FileChanged;

        protected readonly object Sync = new object();

        public string Directory { get; }
        public string FilePrefix { get; }
        public string Name { get; }
        public IReadOnlyList<string> ColumnNames { get; }

        /// <summary>
        /// Empty until the first file is started.
        /// </summary>
        public string CurrentLogFileName { get; private set; } = "";

        public bool IsLogging { get; private set; }

        public dataLogger(string directory, string filePrefix, string name, List<string> columnNames)
        {
            Directory = directory;
            FilePrefix = filePrefix;
            Name = name;
            ColumnNames = columnNames.ToList();
        }

        /// <summary>
        /// Starts logging into a new file named after the prefix, the logger's name and the start
        /// time, e.g. "powerData_Output_2021-03-04_10-00-00-000.txt"; with appendToCurrentFile, a
        /// file already started goes on instead.
        /// </summary>
        public void startNewFile(bool appendToCurrentFile)
        {
            lock (Sync)
            {
                if (!appendToCurrentFile || string.IsNullOrEmpty(CurrentLogFileName))
                {
                    System.IO.Directory.CreateDirectory(Directory);
                    var safeName = new string(Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
                    CurrentLogFileName = Path.Combine(Directory, $"{FilePrefix}_{safeName}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}.txt");
                    File.WriteAllText(CurrentLogFileName, string.Join("\t", new[] { "Time" }.Concat(ColumnNames)) + Environment.NewLine);
                }
                IsLogging = true;
            }
            OnFileChanged();
        }

        /// <summary>
        /// Samples that come while the logger is stopped, or with another number of values than
        /// columns, are dropped.
        /// </summary>
        public void newDataArrived(DateTime time, double[] values)
        {
            bool written;
            lock (Sync)
            {
                if (!IsLogging || values == null || values.Length != ColumnNames.Count)
                    return;
                written = Add(time, values);
            }
            if (written)
                OnFileChanged();
        }

        /// <summary>
        /// Ends the file; samples held back are written first.
        /// </summary>
        public void stop()
        {
            bool written;
            lock (Sync)
            {
                if (!IsLogging)
                    return;
                written = Flush();
                IsLogging = false;
            }
            if (written)
                OnFileChanged();
        }

        /// <summary>
        /// Called under the lock; true when a line was written.
        /// </summary>
        protected virtual bool Add(DateTime time, double[] values)
        {
            WriteLine(time, values);
            return true;
        }

        /// <summary>
        /// Called under the lock when logging stops; true when a line was written.
        /// </summary>
        protected virtual bool Flush()
        {
            return false;
        }

        protected void WriteLine(DateTime time, double[] values)
        {
            var cells = new[] { time.ToString(TimeFormat, CultureInfo.InvariantCulture) }
                .Concat(values.Select(d => d.ToString("R", CultureInfo.InvariantCulture)));
            File.AppendAllText(CurrentLogFileName, string.Join("\t", cells) + Environment.NewLine);
        }

        protected void OnFileChanged()
        {
            FileChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Writes one line per averaging period: the mean of each column over the samples of the
    /// period, at the time of the period's first sample. A period ends with the first sample that
    /// comes after it; the last one is written when logging stops.
    /// </summary>
    public class AveragingDataLogger : dataLogger
    {
        public TimeSpan AveragingPeriod { get; }

        private readonly List<double[]> pending = new List<double[]>();
        private DateTime periodStart;

        public AveragingDataLogger(string directory, string filePrefix, string name, TimeSpan averagingPeriod, List<string> columnNames)
            : base(directory, filePrefix, name, columnNames)
        {
            AveragingPeriod = averagingPeriod;
        }

        protected override bool Add(DateTime time, double[] values)
        {
            var written = false;
            if (pending.Count > 0 && time - periodStart >= AveragingPeriod)
                written = Flush();
            if (pending.Count == 0)
                periodStart = time;
            pending.Add(values.ToArray());
            return written;
        }

        protected override bool Flush()
        {
            if (pending.Count == 0)
                return false;
            var means = Enumerable.Range(0, ColumnNames.Count).Select(i => pending.Average(d => d[i])).ToArray();
            pending.Clear();
            WriteLine(periodStart, means);
            return true;
        }
    }
}
