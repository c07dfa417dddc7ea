/*
 * Reads timestamped, separator-delimited app log files into chart series, and leaves each app's
 * layout and parsing rules to subclasses through the abstract members. ResolveFileLocation and
 * GetFilesForDataTypesLocation map a logs directory, a device serial and a date onto candidate
 * paths across optional serial and yyyy-MM subfolders. GetDataTypes samples a file's first data
 * lines to list its numeric columns. Read streams one named column, optionally from a byte offset,
 * and inserts NaN points across time gaps. Both parsers share per-call state: DataTypePrepend, set
 * from GetDataTypePrepend before headers are split, and the EarlyReturnError and SkipThisLine
 * flags that overrides raise and the loops check.
 */
using MoreLinq;
using SciChart.Charting.Model.DataSeries;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SyviMex.PublicLogs
{
    /// <summary>
    /// reads a specific app format
    /// </summary>
    public abstract class AppLogReader
    {
        public abstract string AppName { get; }
        /// <summary>
        /// When true, device serials are folder names under the logs directory, and
        /// ResolveFileLocation takes the serial from the device string.
        /// </summary>
        public abstract bool LogsHasSNSubFolders { get; }
        /// <summary>
        /// When true, files sit under yyyy-MM folders, and only the newest such folder is scanned
        /// for data types.
        /// </summary>
        public abstract bool ContainsDateSubFolders { get; }
        /// <summary>
        /// Search pattern passed to Directory.EnumerateFiles when files are listed for data types.
        /// </summary>
        public abstract string LogsFilePattern { get; }
        

        /// <example>
        /// format is often yyy-mm-dd, like
        /// 2017-05-10.txt
        /// </example>
        protected abstract string ResolveFileName(string target,  DateTime date);
        /// <summary>
        /// Candidate names for a day's file, in preference order; ResolveFileLocation needs at
        /// least one, because it returns files.First().
        /// </summary>
        protected abstract List<string> ResolvePossibleFileNames(string target,  DateTime date);
        protected abstract string GetDataTypePrepend(string fullFileName);
        protected abstract bool CheckIsDataTypesHeaderLine(string line);
        protected abstract int _GuessThisIsMyFileScale100(string file, List<string> firstLines); // if this is not applicable return 0 (say depending on app name alone). This method might also run check regarding filename
        /// <summary>
        /// May set SkipThisLine to drop the line or EarlyReturnError to abort _Read; the lineIndex
        /// passed counts lines read, which after a seek to a byte offset is not the line's position
        /// in the file.
        /// </summary>
        protected abstract DateTime ReadTime(string[] lineSplit, int lineIndex);
        /// <summary>
        /// value 3 means lines number of lines 0, 1, 2, will be skipped.
        /// </summary>
        protected abstract int NumberOfHeadersLines { get; }
        /// <summary>
        /// Split string for every line; empty fields are kept, so column indexes line up with
        /// header indexes.
        /// </summary>
        protected abstract string DataSeparator { get; }

        /// <summary>
        /// determines file name of log file for given target for logsDir in form (logsDir/Sn/file)
        /// </summary>
        /// <param name="logsDir"></param>
        /// <param name="target">must match letter by letter</param>
        /// <returns></returns>
        internal string ResolveFileLocation(string logsDir, string device, string target, DateTime date, bool fuzy)
        {
            var targetDir = logsDir;
            // A device such as App:123 gives serial 123; a device without a colon is used whole.
            var deviceSn = device.Split(new[] { ":" }, StringSplitOptions.None).Last();
            var yearMonth = date.ToString("yyyy-MM"); // 2018-05
            // Directories are tried most specific first: with both flags set and a May 2018 date
            // the order is logsDir/SN/2018-05, logsDir/SN, logsDir, logsDir/2018-05, and with
            // neither flag it is logsDir alone.
            List<string> dirOptions = new List<string>();
            dirOptions.Add(targetDir);
            if (LogsHasSNSubFolders)
            {
                targetDir = Path.Combine(targetDir, deviceSn);
                dirOptions.Insert(0, targetDir);
            }
            if (ContainsDateSubFolders)
            {
                dirOptions.Insert(0, Path.Combine(targetDir, yearMonth));
                dirOptions.Add(Path.Combine(logsDir, yearMonth));
            }

            List<string> files = new List<string>();
            // Names form the outer loop, so every directory is tried for the first name before any
            // directory is tried for the second.
            ResolvePossibleFileNames(target, date).ForEach(f =>
            {
                files.AddRange(dirOptions.Select(d => Path.Combine(d, f)));
            });

            // Fuzzy mode returns the first candidate that exists on disk and falls back to the
            // most specific path even when it is missing; otherwise no disk check is made.
            if (fuzy)
            {
                var fuzyFile = files.FirstOrDefault(d => File.Exists(d));
                if (fuzyFile == null)
                {
                    return files.First();
                }
                return fuzyFile;
            }
            return files.First();
        }

        /// <summary>
        /// With fuzzy set, the declared layout is searched first, then the flat folder, and, when
        /// both subfolder kinds are declared, the serial-only and date-only layouts as well, so
        /// loosely arranged roots still yield files.
        /// </summary>
        internal virtual List<string> GetFilesForDataTypesLocation(string logsDir, bool fuzy)
        {
            var allFiles = _GetFilesForDataTypesLocation(logsDir, LogsHasSNSubFolders, ContainsDateSubFolders, LogsFilePattern);

            if (fuzy)
            {
                if (LogsHasSNSubFolders || ContainsDateSubFolders)
                {
                    allFiles.AddRange(_GetFilesForDataTypesLocation(logsDir, false, false, LogsFilePattern));
                }
                if (LogsHasSNSubFolders && ContainsDateSubFolders)
                {
                    allFiles.AddRange(_GetFilesForDataTypesLocation(logsDir, true, false, LogsFilePattern));
                    allFiles.AddRange(_GetFilesForDataTypesLocation(logsDir, false, true, LogsFilePattern));
                }
            }

            return allFiles;
        }

        /// <summary>
        /// Serial folders replace logsDir with its immediate subdirectories. Date folders then
        /// reduce each directory to its hyphenated subdirectory whose name sorts last, e.g. 2018-05
        /// over 2017-12, and directories with none are dropped. Files are grouped by
        /// StateFileToUniqueIdentifier, and the path that sorts highest is kept, which for
        /// date-suffixed names is the newest day.
        /// </summary>
        private List<string> _GetFilesForDataTypesLocation(string logsDir, bool containsSNSubfolders, bool containsDateSubfolders, string logFilePattern)
        {
            List<string> folders = new List<string> { logsDir };
            if (containsSNSubfolders)
            {
                folders = Directory.EnumerateDirectories(logsDir).ToList();
            }
            var allfolders = folders.ToList();
            if (containsDateSubfolders)
            {
                allfolders = folders.Select(dir =>
                {
                    return Directory.EnumerateDirectories(dir, "*-*").OrderByDescending(d => Path.GetFileNameWithoutExtension(d)).FirstOrDefault();
                }).Where(d => !string.IsNullOrWhiteSpace(d)).ToList();
            }

            return allfolders.SelectMany(d => Directory.EnumerateFiles(d, logFilePattern, SearchOption.TopDirectoryOnly).GroupBy(s => StateFileToUniqueIdentifier(s)).Select(ss => ss.OrderByDescending(dd => dd).First())).ToList();
        }

        /// <summary>
        /// Strips the extension and any State. text, then cuts the last ten characters (the length
        /// of the suffix sample) when at least twelve remain; e.g. State.Power 2017-05-10.txt
        /// becomes "Power " with its trailing space, while shorter names stay whole.
        /// </summary>
        private string StateFileToUniqueIdentifier(string file)
        {
            string filename = Path.GetFileNameWithoutExtension(file);
            filename = filename.Replace("State.", "");

            var suffix = " yyy-mm-dd";
            if (filename.Length < suffix.Length + 2)
            {
                return filename;
            }
            return filename.Substring(0, filename.Length - suffix.Length);

        }

        /// <summary>
        /// Reads with no practical point cap; fileSize comes back as the stream length after a full
        /// pass, or 0 after an early exit or error.
        /// </summary>
        public virtual void Read(string file, string target, ref XyDataSeries<DateTime, double> data, long fileOffset, out long fileSize)
        {
            int maxCount = Int32.MaxValue;
            _Read(file, target, ref data, maxCount, fileOffset, out fileSize);
        }

        /// <summary>
        /// Header lines are split into names, and at most ten data lines after them are tried. A
        /// column from index 2 on is kept when its field parses as a number on at least eight of
        /// those lines. Columns 0 and 1 are never returned, a file with fewer than eight data lines
        /// yields nothing, and any exception gives an empty list.
        /// </summary>
        internal virtual List<string> GetDataTypes(string file)
        {
            const int maxEntries = 10;
            const int minEntriesThreshold = maxEntries - 2;
            List<string> goodHeaders = new List<string>();
            List<string> allHeaders = new List<string>();
            EarlyReturnError = false;
            List<Tuple<int, bool>> WriteableColumns = new List<Tuple<int, bool>>();

            string dataTypePrepend = GetDataTypePrepend(file);
            // Must be set before ExtractHeaders runs, since every header name gets this prefix,
            // e.g. X---Power for prefix X.
            DataTypePrepend = string.IsNullOrWhiteSpace(dataTypePrepend) ? "" : (dataTypePrepend + DataTypeSeparator);

            // GetDataTypePrepend may raise EarlyReturnError to reject the file.
            if (EarlyReturnError) { return goodHeaders; }

            List<int> writeableIndexes;

            try
            {
                using (FileStream fs = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(fs))
                {
                    int lineIndex = -1;
                    while (!sr.EndOfStream)
                    {
                        lineIndex++;
                        SkipThisLine = false;

                        string line = sr.ReadLine();
                        var lineSplit = line.Split(new[] { DataSeparator }, StringSplitOptions.None);

                        if (lineIndex < NumberOfHeadersLines)
                        {
                            if (EarlyReturnError) { return goodHeaders; }

                            if (CheckIsDataTypesHeaderLine(line))
                            {
                                // If several header lines pass the check, the last one's names are
                                // used.
                                allHeaders = ExtractHeaders(lineSplit);
                            }
                            continue;
                        }
                        // after the header lines, we read at most maxEntries data lines.

                        if (lineIndex - NumberOfHeadersLines >= maxEntries)
                        {
                            break;
                        }

                        if (lineSplit.Length >= 2)
                        {
                            if (EarlyReturnError) { return goodHeaders; }

                            try
                            {
                                // Each line records, per field from index 2 on, whether it parses;
                                // lines with more or fewer fields just add more or fewer flags.
                                var writeableFlags = lineSplit.Skip(2).Select(d =>
                                {
                                    double v;
                                    return double.TryParse(d, NumberStyles.Any, CultureInfo.InvariantCulture, out v);
                                }).ToList();
                                for (int i = 0; i < writeableFlags.Count; i++)
                                {
                                    WriteableColumns.Add(Tuple.Create(i + 2, writeableFlags[i]));
                                }
                            }
                            catch
                            {
                                continue;
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Trace.WriteLine("exception swallow while reading log file: " + file + "\n" + e.Message);
                return new List<string>();
            }
            // Example: a column that parses on 9 of 10 sampled lines is kept, and one that parses
            // on 7 is dropped; header positions are matched to these indexes and the result is
            // sorted by name.
            writeableIndexes = WriteableColumns.Where(d => d.Item2).GroupBy(d => d.Item1).Where(d => d.Count() >= (minEntriesThreshold)).Select(d => d.Key).ToList();
            for (int i = 0; i < allHeaders.Count; i++)
            {
                if (writeableIndexes.Contains(i))
                    goodHeaders.Add(allHeaders[i]);
            }

            return goodHeaders.OrderBy(d => d).ToList();
        }

        /// <summary>
        /// Time must strictly increase: lines whose time is not after the last appended point are
        /// skipped, and NaN points break the series across gaps longer than maxPausedStepTime
        /// seconds.
        /// </summary>
        private void _Read(string file, string target, ref XyDataSeries<DateTime, double> data, int maxTotalCountAbort, long byteOffset, out long fileSize)
        {
            // Gap limit in seconds; a longer step between points gets a NaN break.
            const int maxPausedStepTime = 61;

            fileSize = 0;
            // Once data holds the cap, nothing is read and fileSize stays 0.
            if (data.Count >= maxTotalCountAbort)
            {
                return;
            }
            // Subclass hook, called with the series before the file is opened.
            BeforeReadHook(file, target, ref data);
            EarlyReturnError = false;
            string dataTypePrepend = GetDataTypePrepend(file);
            DataTypePrepend = string.IsNullOrWhiteSpace(dataTypePrepend) ? "" : (dataTypePrepend + DataTypeSeparator);
            if (EarlyReturnError) { return; }
            int targetIndex = -1;

            try
            {
                using (FileStream fs = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(fs))
                {
                    // Header lines are always read from the start of the file to find the target
                    // column; with a nonzero offset, reading then jumps to that offset for data.
                    DateTime lastTime = DateTime.MinValue;
                    int lineIndex = -1;
                    while (!sr.EndOfStream)
                    {
                        lineIndex++;
                        SkipThisLine = false;

                        string line = sr.ReadLine();
                        var lineSplit = line.Split(new[] { DataSeparator }, StringSplitOptions.None);

                        if (lineIndex < NumberOfHeadersLines)
                        {
                            if (EarlyReturnError) { return; }

                            if (CheckIsDataTypesHeaderLine(line))
                            {
                                // The match is trimmed and case-insensitive, and header names
                                // carry DataTypePrepend, so target must include the same prefix;
                                // without a match, the read stops at the first data line.
                                targetIndex = Array.FindIndex(ExtractHeaders(lineSplit).ToArray(), d => d.ToLowerInvariant().Trim() == target.ToLowerInvariant().Trim());
                            }
                            // The seek happens after the last header line; StreamReader buffers
                            // ahead, so its buffer must be discarded after BaseStream moves, or
                            // stale text would be read.
                            if (lineIndex == NumberOfHeadersLines - 1 && byteOffset > 0)
                            {
                                sr.BaseStream.Position = byteOffset;
                                sr.DiscardBufferedData();
                            }
                            continue;
                        }
                        if (targetIndex == -1) { return; }
                        if (lineSplit.Length >= 2)
                        {
                            DateTime time = ReadTime(lineSplit, lineIndex);
                            if (EarlyReturnError) { return; }



                            // SkipThisLine from ReadTime drops the line, and the time test also
                            // drops repeated or earlier times.
                            if (!SkipThisLine && (!(time <= lastTime)))
                            {
                                // Only for the first point of a read from the file start: a first
                                // line at 08:00:00 is more than 61 s after midnight, so NaN goes
                                // at 07:59:59.9999999 and the series is broken before it.
                                if (lastTime == DateTime.MinValue && byteOffset == 0)
                                {
                                    if ((time - new DateTime(time.Year, time.Month, time.Day)).TotalSeconds > maxPausedStepTime)
                                    {
                                        var newTime = time.AddTicks(-1);
                                        data.Append(newTime, double.NaN);
                                    }
                                }
                                if (lastTime != DateTime.MinValue)
                                {
                                    // Example: points at 10:00:00 and 10:05:00 differ by 300 s, so
                                    // NaN goes at 10:00:00 plus one tick.
                                    if ((time - lastTime).TotalSeconds > maxPausedStepTime)
                                    {
                                        var newTime = lastTime.AddTicks(1);
                                        data.Append(newTime, double.NaN);
                                    }
                                }

                                try
                                {
                                    double value = Double.Parse(lineSplit[targetIndex], CultureInfo.InvariantCulture);
                                    data.Append(time, value);
                                }
                                catch
                                {
                                    // A field that does not parse drops only this line; lastTime
                                    // is not advanced, so the next gap is measured from the last
                                    // appended point.
                                    continue;
                                }
                                if (data.Count >= maxTotalCountAbort)
                                {
                                    return;
                                }
                                lastTime = time;
                            }

                        }
                    }
                    // Reached only after the whole stream is read; the length is returned as the
                    // offset for the next incremental call.
                    fileSize = sr.BaseStream.Length;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("exception swallow while reading log file: " + file + "\n" + e.Message);
            }
        }

        /// <summary>
        /// Reads up to seven lines, since lineIndex starts at -1 and the loop runs while it is
        /// below 6. Returns 0 when the file can't be opened or has fewer than five lines; otherwise
        /// the subclass scores it, and callers treat 0 as not this reader's format.
        /// </summary>
        internal int GuessThisIsMyFileScale100(string file)
        {
            List<string> first6Lines = new List<string>();
            try
            {
                using (FileStream fs = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(fs))
                {
                    int lineIndex = -1;
                    while (!sr.EndOfStream && lineIndex < 6)
                    {
                        lineIndex++;
                        first6Lines.Add(sr.ReadLine());
                    }
                }

            }
            catch (Exception)
            {
                return 0;
            }
            if (first6Lines.Count < 5)
            {
                return 0;
            }
            return _GuessThisIsMyFileScale100(file, first6Lines);
        }

        /// <summary>
        /// Each field is trimmed, cut at the first literal backslash-r-backslash-n text (the
        /// verbatim string is four characters, not a line break) and given DataTypePrepend; empty
        /// fields still produce an entry, so positions match column indexes.
        /// </summary>
        private List<string> ExtractHeaders(string[] lineSplit)
        {
            List<string> headers = new List<string>();
            for (int i = 0; i < lineSplit.Length; i++)
            {
                headers.Add(DataTypePrepend + lineSplit[i].Trim().Split(new[] { @"\r\n" }, StringSplitOptions.None)[0]);
            }

            return headers;
        }

        /// <summary>
        ///  when both sec and ms  are required without any decimal point
        /// "yyyy-MM-ddTHH:mm:ss.fffZ" or "yyyy-MM-dd HH:mm:ss.fff"
        /// </summary>
        /// <param name="lineSplit"></param>
        /// <returns></returns>
        protected DateTime ReadTimeExact_V0(string[] lineSplit, int lineIndex)
        {
            if (lineSplit[0].EndsWith("Z"))
            {
                return ReadTimeExactUTC_V0(lineSplit, lineIndex);
            }
            return ReadTimeExactUnspecified_V0(lineSplit, lineIndex);
        }
        private DateTime ReadTimeExactUnspecified_V0(string[] lineSplit, int lineIndex)
        {
            DateTime time;
            if (!DateTime.TryParseExact(lineSplit[0], "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out time))
            {
                SkipThisLine = true;
                return DateTime.MinValue;
            }
            return time;
        }

        private DateTime ReadTimeExactUTC_V0(string[] lineSplit, int lineIndex)
        {
            DateTime time;

            if (!DateTime.TryParseExact(lineSplit[0], "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out time))
            {
                SkipThisLine = true;
                return DateTime.MinValue;
            }
            return time;
        }
        /// <summary>
        /// Set on each GetDataTypes or _Read call to the GetDataTypePrepend result plus
        /// DataTypeSeparator, or to empty when that result is blank.
        /// </summary>
        internal string DataTypePrepend { get; private set; }

        protected virtual void BeforeReadHook(string file, string target, ref XyDataSeries<DateTime, double> data)
        {
        }
        /// <summary>
        /// Overrides raise this to abort the current read or data-type scan; it is cleared at the
        /// start of each.
        /// </summary>
        protected bool EarlyReturnError { get; set; }
        /// <summary>
        /// Cleared before each line is read and set by the ReadTime helpers to drop that line.
        /// </summary>
        protected bool SkipThisLine { get; set; }

        internal string DataTypeSeparator => "---";
    }
}
