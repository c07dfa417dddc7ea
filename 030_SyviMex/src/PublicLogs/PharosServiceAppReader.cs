/*
 * Reads V1 PHAROS state logs named PHAROS_state_yyyy_MM_dd.log, which are tab separated with one
 * header line and whose rows carry only a time of day. BeforeReadHook parses the date from the
 * file name into TimeStampOffset before rows are read. ReadTime then adds each row's seconds since
 * midnight to that date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SciChart.Charting.Model.DataSeries;

namespace SyviMex.PublicLogs
{
    /// <summary>
    /// Includes Pharos? and StarRuby
    /// </summary>
    internal class PharosServiceAppReader : AppLogReader // V1_App app - pharos
    {

        protected override void BeforeReadHook(string file, string target, ref XyDataSeries<DateTime, double> data)
        {
            base.BeforeReadHook(file, target, ref data);
            // Must run before any ReadTime call, since every timestamp is built on this value.
            TimeStampOffset = GetTimeStampOffset(file);
        }

        protected DateTime TimeStampOffset { get; private set; }

        public override bool LogsHasSNSubFolders => false;

        public override bool ContainsDateSubFolders => false;

        public override string LogsFilePattern => "PHAROS_state_*";

        public override string AppName => "PHAROS Service App";

        protected override int NumberOfHeadersLines => 1;

        protected override string DataSeparator => "\t";

        protected override bool CheckIsDataTypesHeaderLine(string line)
        {
            if (line.StartsWith("Time") || line.StartsWith("Time\tSeconds"))
            {
                return true;
            }
            return false;
        }

        protected override string GetDataTypePrepend(string fullFileName)
        {
            // Data types get no prefix.
            return "";
        }

        protected DateTime GetTimeStampOffset(string file)
        {
            // The name must start with PHAROS_state_, because that prefix is cut off by length
            // alone.
            var filenameWithoutExtension = Path.GetFileNameWithoutExtension(file).Substring("PHAROS_state_".Length);
            if (!DateTime.TryParseExact(filenameWithoutExtension, "yyyy_MM_dd", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var date))
            {
                // A name without a valid date flags EarlyReturnError and leaves the offset at
                // DateTime.MinValue.
                EarlyReturnError = true;
                return DateTime.MinValue;
            }
            return date;
        }

        protected override DateTime ReadTime(string[] lineSplit, int lineIndex)
        {
            DateTime date;
            if (!DateTime.TryParseExact(lineSplit[0], "HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date))
            {
                // Rows whose first column is not HH:mm:ss are flagged to be skipped.
                SkipThisLine = true;
                return DateTime.MinValue;
            }

            double ts = (date - date.Date).TotalSeconds;
            // The threshold of 86300 s is 23:58:20. A row at 23:59:00 (86340 s) within the first
            // ten rows is therefore taken as left over from the previous day and skipped.
            if (ts > (86400-100) && lineIndex < 10) //entries from the end of the previous day are skipped
            {
                SkipThisLine = true;
                return DateTime.MinValue;
            }
            // For example, 12:30:15 gives 45015 s, which is added to the file's date.
            return TimeStampOffset.AddSeconds(ts);
        }


        protected override List<string> ResolvePossibleFileNames(string target, DateTime date)
        {
            return new List<string> { ResolveFileName(target, date) };
        }

        protected override string ResolveFileName(string target, DateTime date)
        {
            return "PHAROS_state_" + date.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture) + ".log";
        }

        protected override int _GuessThisIsMyFileScale100(string file, List<string> firstLines)
        {
            if (!Path.GetFileNameWithoutExtension(file).StartsWith("PHAROS_state_"))
            {
                return 0;
            }
            if (!file.EndsWith(".log"))
            {
                return 0;
            }
            var firstLine = firstLines.First();
            if (!CheckIsDataTypesHeaderLine(firstLine))
            {
                return 0;
            }


            // Passing the name, extension and header checks gives a fixed 95, just under the 100
            // that other readers can reach.
            int confidence = 95;

            return confidence;
        }
    }
}
