/*
 * Reads Carbide2 laser-state logs, which are tab separated with one header line. Past days are
 * stored as zip archives and the current day as plain laser-state.txt. Read and GetDataTypes first
 * pass the path through ExtractZipFile, which unpacks an archive once into a folder named after it
 * and returns the file inside. They then hand that file to the AppLogReader base. A static map of
 * per-folder locks serializes extraction of the same archive across all instances and threads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using SciChart.Charting.Model.DataSeries;
using static SyviMex.PublicLogs.LaserServiceOrCarbideUserAppReader;

namespace SyviMex.PublicLogs
{
    /// <summary>
    /// This file must be zipped with the same name but .zip
    /// </summary>
    public class Carbide2Reader : AppLogReader // V2_App app - state
    {
        protected override int NumberOfHeadersLines => 1;

        protected override string DataSeparator => "\t";

        public override bool LogsHasSNSubFolders => false;

        public override bool ContainsDateSubFolders => false;

        public override string LogsFilePattern => "laser-state.*.zip";

        public override string AppName => "Carbide2";

        /// <summary>
        /// Maps each extraction folder path to its own lock object. Entries are only ever added,
        /// and ZipLocksLock guards the map itself.
        /// </summary>
        private static Dictionary<string, object> ZipLocks { get; } = new Dictionary<string, object>();
        private static object ZipLocksLock { get; } = new object();

        protected override bool CheckIsDataTypesHeaderLine(string line)
        {
            if (line.StartsWith("#Time (absolute)\tTime (relative)"))
            {
                return true;
            }

            return false;
        }

        protected override DateTime ReadTime(string[] lineSplit, int lineIndex)
        {
            return ReadTimeExact_V0(lineSplit, lineIndex);
        }

        /// <summary>
        /// This functions must take care about decompression zip.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="target"></param>
        /// <param name="data"></param>
        /// <param name="fileOffset"></param>
        /// <param name="fileSize"></param>
        public override void Read(string file, string target, ref XyDataSeries<DateTime, double> data, long fileOffset, out long fileSize)
        {
            // An empty path means nothing could be extracted; fileSize is then 0 and data is left
            // untouched.
            var unzippedFilePath = ExtractZipFile(file);
            if (String.IsNullOrWhiteSpace(unzippedFilePath))
            {
                fileSize = 0;
                return;
            }


            base.Read(unzippedFilePath, target, ref data, fileOffset, out fileSize);
        }

        private static string ExtractZipFile(string file)
        {
            // Plain .txt files, such as today's live log, are read in place.
            if (Path.GetExtension(file) == ".txt")
            {
                return file;
            }

            var fileUnzipped = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file));
            object zipLock;
            // The map lock is held only to fetch or create the per-folder lock. Different archives
            // can therefore extract at the same time, while the same archive is unpacked by one
            // caller.
            lock (ZipLocksLock)
            {
                if (!ZipLocks.ContainsKey(fileUnzipped))
                {
                    ZipLocks.Add(fileUnzipped, new object());
                }
                zipLock = ZipLocks[fileUnzipped];
            }
            lock (zipLock)
            {
                // Extracts when the folder is missing or empty; otherwise the earlier extraction
                // is reused.
                if (!Directory.Exists(fileUnzipped) || !Directory.EnumerateFiles(fileUnzipped).Any())
                {
                    ZipFile.ExtractToDirectory(file, fileUnzipped);
                    if (!Directory.Exists(fileUnzipped))
                    {
                        return String.Empty;
                    }


                    var filePath = Directory.EnumerateFiles(fileUnzipped).FirstOrDefault();
                    if (filePath == null)
                    {
                        return String.Empty;
                    }
                    // The extracted file is renamed to the txt2 extension, so a.txt becomes
                    // a.txt2. Later calls return the first file the folder holds.
                    var filePathToReturn = Path.ChangeExtension(filePath, "txt2");
                    File.Move(filePath, filePathToReturn);

                    return filePathToReturn;
                }
                else
                {
                    return Directory.EnumerateFiles(fileUnzipped).First();
                }
            }

        }

        internal override List<string> GetDataTypes(string file)
        {
            var unzippedFilePath = ExtractZipFile(file);
            if (String.IsNullOrWhiteSpace(unzippedFilePath))
            {
                return new List<string>();
            }

            return base.GetDataTypes(unzippedFilePath);
        }

        protected override string GetDataTypePrepend(string fullFileName)
        {
            // Strips "State." and any trailing dot segment starting with "20", which is taken as a
            // year. For example, laser-state.yyyy-MM-dd becomes laser-state, which gives no
            // prefix.
            var withoutExtension = Path.GetFileNameWithoutExtension(fullFileName).Replace("State.","");
            if (withoutExtension.Split('.').Length > 1 && withoutExtension.Split('.').Last().StartsWith("20")) //if contains date
            {
                withoutExtension = String.Join(".", withoutExtension.Split('.').Take(withoutExtension.Split('.').Length - 1));
            }

            if (withoutExtension == "laser-state")
            {
                return "";
            }
            return withoutExtension;
        }

        /// <summary>
        /// It can return state file name or zipped state file name.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        protected override List<string> ResolvePossibleFileNames(string target, DateTime date)
        {

            // Offers both the name from ResolveFileName and a dated .txt name, so either the
            // archive or a dated plain log can match.
            return new List<string> { ResolveFileName(target, date), ResolveUnzippedName(target, date) };
        }

        private string ResolveUnzippedName(string target, DateTime date)
        {
            return "laser-state." + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".txt";
        }

        protected override string ResolveFileName(string target, DateTime date)
        {
            // Today's log is the unzipped live file; earlier days use
            // laser-state.yyyy-MM-dd.0.zip.
            if(date.Date == DateTime.Now.Date)
            {
                return "laser-state.txt";
            }
            return "laser-state." + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".0.zip";
        }

        protected override int _GuessThisIsMyFileScale100(string file, List<string> firstLines)
        {
            var firstLine = firstLines.FirstOrDefault();
            // If the first line is not a header, firstLines must hold at least two entries,
            // because firstLines[1] is then read.
            if (!CheckIsDataTypesHeaderLine(firstLine) && !CheckIsDataTypesHeaderLine(firstLines[1]))
            {
                return 0;
            }
            // The undated laser-state.txt fails this check because its stem has no trailing dot.
            // The .zip check below then limits scoring to archives.
            if (!Path.GetFileNameWithoutExtension(file).StartsWith("laser-state."))
            {
                return 0;
            }
            if (!file.EndsWith(".zip"))
            {
                return 0;
            }
            var lastLineSplit = firstLines.Last().Split(new string[] { DataSeparator }, StringSplitOptions.None);
            if (lastLineSplit.Count() < 2)
            {
                return 0;
            }
            // Any file passing all checks scores the full 100.
            return 100;
        }
    }
}
