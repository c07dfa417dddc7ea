/*
 * Reads day logs stored as yyyy-MM-dd.zip archives by unpacking each archive once into a sibling
 * folder of the same name, then handing the unpacked tab-separated text files to the base
 * AppLogReader parsing. Today's log is looked up without the .zip suffix, and a few fixed
 * laser-state text files are also offered as candidates. Extraction is serialized per target
 * folder through a shared lock table, so concurrent readers of one archive unpack it only once.
 */
using SciChart.Charting.Model.DataSeries;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Utils;

namespace SyviMex.PublicLogs
{
    public class ToradexReader : AppLogReader
    {
        public override string AppName => "Toradex";
        public override bool LogsHasSNSubFolders => false;
        public override bool ContainsDateSubFolders => false;
        public override string LogsFilePattern => "*.zip";

        protected override string ResolveFileName(string target, DateTime date)
        {
            // The current day has no archive yet, so its name lacks .zip; every earlier day
            // resolves to yyyy-MM-dd.zip.
            if (date.Date == DateTime.Now.Date)
                return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".zip";
        }

        internal override List<string> GetDataTypes(string file)
        {
            return base.GetDataTypes(file);
        }

        /// <summary>
        /// Takes the files of the first subfolder, such as an already unpacked day, when any
        /// exists; otherwise unpacks the first file whose path matches the date pattern. The fuzy
        /// flag is not used.
        /// </summary>
        internal override List<string> GetFilesForDataTypesLocation(string logsDir, bool fuzy)
        {
            var subFolders = Directory.EnumerateDirectories(logsDir).ToList();
            if (subFolders.Count > 0)
                return Directory.GetFiles(subFolders[0]).ToList();

            var rx = new Regex(@"\d{4}-\d{2}-\d{2}.zip", RegexOptions.Compiled);
            foreach (var file in Directory.GetFiles(logsDir))
            {
                if (rx.IsMatch(file))
                    return ExtractZipFile(file);
            }

            return new List<string>();
        }

        protected override List<string> ResolvePossibleFileNames(string target, DateTime date)
        {
            return new List<string> { ResolveFileName(target, date), "laser-state.errors-and-warnings.txt", "laser-state.osc-range.txt", "laser-state.txt" };
        }

        public override void Read(string file, string target, ref XyDataSeries<DateTime, double> data, long fileOffset,  out long fileSize)
        {
            // Each unpacked file is parsed from the same offset into the same series; a blank name
            // ends the read.
            foreach (string oneFile in ExtractZipFile(file))
            {
                if(string.IsNullOrWhiteSpace(oneFile))
                {
                    fileSize = 0;
                    return;
                }
                base.Read(oneFile, target, ref data, fileOffset, out fileSize);
            }
            fileSize = 0;
        }


        /// <summary>
        /// Maps an extraction folder to its lock object; entries are added on first use and kept.
        /// </summary>
        private static Dictionary<string, object> ZipLocks{ get; } = new Dictionary<string, object>();

        private static object ZipLocksLock { get; } = new object();

        private List<string> ExtractZipFile(string file)
        {
            // Plain text candidates such as the laser-state files need no unpacking and are passed
            // through as they are.
            if (Path.GetExtension(file) == ".txt")
                return new List<string> { file };

            //is in zip, check if already extracted
            var zipFolder = Path.Combine(Path.GetDirectoryName(file) ?? string.Empty, Path.GetFileNameWithoutExtension(file));

            object zipLock;
            // The table lock is held only to fetch the folder's lock, so different archives can
            // unpack in parallel.
            lock (ZipLocksLock)
            {
                if (!ZipLocks.ContainsKey(zipFolder))
                {
                    ZipLocks.Add(zipFolder, new object());
                }
                zipLock = ZipLocks[zipFolder];
            }

            lock (zipLock)
            {
                // A non-empty folder counts as unpacked, so a second caller that waited on the
                // lock just lists what the first one extracted.
                if (Directory.Exists(zipFolder) && Directory.EnumerateFiles(zipFolder).Any())
                {
                    //alreday extracted, just list files
                    return Directory.EnumerateFiles(zipFolder).ToList();
                }

                //extract zip file and return files in it
                ZipFile.ExtractToDirectory(file, zipFolder);

                return Directory.Exists(zipFolder) ? Directory.EnumerateFiles(zipFolder).ToList() : new List<string>();
            }
        }

        protected override string GetDataTypePrepend(string fullFileName)
        {
            //there is no data type prepend
            return string.Empty;
        }


        protected override bool CheckIsDataTypesHeaderLine(string line)
        {
            return line.StartsWith("#Time (absolute)\tTime (relative)");
        }

        protected override DateTime ReadTime(string[] lineSplit, int lineIndex)
        {
            return ReadTimeExact_V0(lineSplit, lineIndex);
        }

        /// <summary>
        /// Scores 0 unless the header is on the first or second line and the last sampled line
        /// splits into at least two tab fields, then 100 inside a yyyy-MM-dd folder and 50
        /// elsewhere. If the first line is not the header, at least two lines must be given.
        /// </summary>
        protected override int _GuessThisIsMyFileScale100(string file, List<string> firstLines)
        {
            if (!CheckIsDataTypesHeaderLine(firstLines[0]) && !CheckIsDataTypesHeaderLine(firstLines[1]))
                return 0;

            var lastLineSplit = firstLines.Last().Split(new[] { DataSeparator }, StringSplitOptions.None);
            if (lastLineSplit.Length < 2)
                return 0;

            // Carbide2 shares the header; a file in a day folder (an extracted yyyy-MM-dd archive) is surely Toradex's.
            var folder = Path.GetFileName(Path.GetDirectoryName(file)) ?? string.Empty;
            return Regex.IsMatch(folder, @"^\d{4}-\d{2}-\d{2}$") ? 100 : 50;
        }

        protected override int NumberOfHeadersLines => 1;

        protected override string DataSeparator => "\t";
    }
}
