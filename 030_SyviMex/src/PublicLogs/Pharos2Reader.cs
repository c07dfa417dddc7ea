/*
 * Reads Pharos2 state logs, which are separated by a comma and a space and have two header lines.
 * Today's log is a plain State.<device>.txt, and earlier days are
 * State.<device>.<yyyy-MM-dd>.0.zip archives. Read and GetDataTypes route each path through
 * ExtractZipFile, which unpacks an archive once into a folder named after it, then pass the
 * extracted file to the AppLogReader base. Extraction of the same archive is serialized by a
 * per-folder lock held in a static map shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using SciChart.Charting.Model.DataSeries;

namespace SyviMex.PublicLogs
{
    /// <summary>
    /// This file must be zipped with the same name but .zip
    /// </summary>
    public class Pharos2Reader : AppLogReader // V2_App app - state
    {
        protected override int NumberOfHeadersLines => 2;

        protected override string DataSeparator => ", ";

        public override bool LogsHasSNSubFolders => false;

        public override bool ContainsDateSubFolders => false;

        public override string LogsFilePattern => "State.*.zip";

        public override string AppName => "Pharos2";

        /// <summary>
        /// This dictionary is checked and added to under a lock on itself.
        /// </summary>
        private static Dictionary<string, object> ZipLocks { get; } = new Dictionary<string, object>();

        protected override bool CheckIsDataTypesHeaderLine(string line)
        {
            if (line.StartsWith("#Time (absolute), Time (relative),"))
            {
                return true;
            }

            if (line.StartsWith("Time (absolute), Time (relative),"))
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
            // If extraction yields no file, fileSize is 0 and nothing is read.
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
            // Today's unzipped log is read in place.
            if (Path.GetExtension(file) == ".txt")
            {
                return file;
            }
            var fileUnzipped = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file));
            object zipLock;
            // The map lock is held only long enough to fetch or create the per-folder lock, so
            // distinct archives can unpack concurrently.
            lock (ZipLocks)
            {
                if (!ZipLocks.ContainsKey(fileUnzipped))
                {
                    ZipLocks.Add(fileUnzipped, new object());
                }
                zipLock = ZipLocks[fileUnzipped];
            }
            lock (zipLock)
            {
                // A missing or empty folder triggers extraction; an existing non-empty folder is
                // reused as is.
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
                    // The file taken from the archive is renamed to the txt2 extension, and later
                    // calls return the first file found in the folder.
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
            // Header discovery also needs the extracted file, so the archive is unpacked here if
            // no earlier read did so.
            var unzippedFilePath = ExtractZipFile(file);
            if (String.IsNullOrWhiteSpace(unzippedFilePath))
            {
                return new List<string>();
            }

            return base.GetDataTypes(unzippedFilePath);
        }

        protected override string GetDataTypePrepend(string fullFileName)
        {
            var withoutExtension = Path.GetFileNameWithoutExtension(fullFileName).Replace("State.","");
            // State.General maps to no prefix; any other device name becomes the prefix.
            if (withoutExtension == "General")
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
            return new List<string> { ResolveFileName(target, date) };
        }

        protected override string ResolveFileName(string target, DateTime date)
        {
            var device = target.Split(new string[] { DataTypeSeparator }, StringSplitOptions.None).First();
            // A target without DataTypeSeparator means the General file.
            if (device == target)
            {
                device = "General";
            }
            // Only today's log is unzipped; any other day resolves to the archive name.
            if (date.Date == DateTime.Now.Date)
            {
                return "State." + device + ".txt";
            }
            return "State." + device + "." + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".0.zip";
        }

        protected override int _GuessThisIsMyFileScale100(string file, List<string> firstLines)
        {
            var firstLine = firstLines.FirstOrDefault();
            // When the first line is not a header, firstLines needs a second entry.
            if (!CheckIsDataTypesHeaderLine(firstLine) && !CheckIsDataTypesHeaderLine(firstLines[1]))
            {
                return 0;
            }
            if (!Path.GetFileNameWithoutExtension(file).StartsWith("State."))
            {
                return 0;
            }
            // Only archives score; a live .txt log gives 0.
            if (!file.EndsWith(".zip"))
            {
                return 0;
            }
            var lastLineSplit = firstLines.Last().Split(new string[] { DataSeparator }, StringSplitOptions.None);
            if (lastLineSplit.Count() < 2)
            {
                return 0;
            }
            int confidence = 0;
            // A first line that is the relative-time comment adds 50; the header is then expected
            // on the second line.
            if (firstLine.StartsWith("#Relative time is in hours since 2015-01-01"))
            {
                confidence += 50;
            }


            // The AppName check adds the other 50. A file with neither bonus passes the format
            // checks but still scores 0.
            if (file.Contains(AppName))
            {
                confidence += 50;
            }

            return confidence;
        }
    }
}
