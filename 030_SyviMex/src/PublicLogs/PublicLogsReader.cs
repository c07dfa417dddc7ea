/*
 * Implements IMinimalReader over a folder of app logs by routing each device to one AppLogReader
 * subclass. A device is a string of the form AppName:serial, or AppName:Incognito when no serial
 * folders are used, and ResolveReader picks the reader whose AppName plus a colon starts it. A
 * canonical root keeps logs under RootDir/AppName/Logs and uses exact paths; with a non-canonical
 * root, every reader searches RootDir itself and file lookups run in fuzzy mode. Device listing,
 * data-type listing and loading all derive paths through AppNameToLogsDir and then defer to the
 * reader.
 */
using SciChart.Charting.Model.DataSeries;
using static SyviMex.SylosLogFileReader;
using System;
using System.Collections.Generic;
using System.Linq;
using MoreLinq;
using System.IO;
using System.Text.RegularExpressions;

namespace SyviMex.PublicLogs
{
    public class PublicLogsReader : IMinimalReader
    {

        [Obsolete("NotImplemented, always returns 2000-1-1")]
        public DateTime? GetMinimumLogsTime(string device)
        {
            return new DateTime(2000, 1, 1);
        }

        [Obsolete("NotImplemented, always returns now")]
        public DateTime? GetMaximumLogsTime(string device)
        {
            return DateTime.Now;
        }

        string IMinimalReader.GetLogFileName(DateTime time, string device, string file)
        {
            return GetLogFileName(time, device, file);
        }

        /// <summary>
        /// The multiplier is dropped; values are appended as read.
        /// </summary>
        void IMinimalReader.readFile1DWithByteOffset(string filename, string device, string target, double yMultiplierMightBeIgnored, ref XyDataSeries<DateTime, double> data, long offset, out long newOffset)
        {
            ReadFileWithByteOffset(filename, device, target, ref data, offset, out newOffset);
        }

        XyDataSeries<DateTime, double> IMinimalReader.LoadMeasurements(DateTime fromDay, DateTime toDay, string device, string file, double yMultiplierMightBeIgnored)
        {
            return LoadMeasurements(fromDay, toDay, device, file);
        }

        List<string> IMinimalReader.GetDevices()
        {
            return GetDevices();
        }

        List<parameterDataView> IMinimalReader.GetDataTypes(string device)
        {
            return GetDataTypes(device);
        }



        /// <summary>
        /// A new list with fresh reader instances is built on every access; order matters, because
        /// ResolveReader takes the first match and ResolveReaderFromFile breaks score ties by
        /// position.
        /// </summary>
        private List<AppLogReader> Readers => new List<AppLogReader>()
        {
            new PharosUserAppReader(),
            new CarbideUserAppReader(),
            new LaserServiceAppReader(),
            new PharosServiceAppReader(),
            new FlintUserAppReader(),
            new Pharos2Reader(),
            new Carbide2Reader(),
            new ToradexReader(),
        
        }.ToList();

        public string RootDir { get; }
        public bool IsRootDirCanonical { get; }


        public PublicLogsReader(string rootDir, bool isRootDirCanonical)
        {
            RootDir = rootDir;
            IsRootDirCanonical = isRootDirCanonical;
        }
        public static PublicLogsReader CreateWithCanonicalGuess(string rootDir)
        {
            var dirCanonical = GuessIsDirCanonical(rootDir);
            return new PublicLogsReader(rootDir, dirCanonical);
        }
        public static string DefaultPublicLogsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "Example Vendor");

        /// <summary>
        /// canonical data looks like
        /// rootfolder/PharosUserApp/Logs/SN/00027082...PharosUserApp..2017-05-06.txt
        /// also "X App" folders must exist
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        public static bool GuessIsDirCanonical(string dir)
        {
            // The default public path counts as canonical without checking the disk.
            if (dir == DefaultPublicLogsPath)
            {
                return true;
            }
            if (!Directory.Exists(dir))
            {
                return false;
            }

            var subdirs = Directory.EnumerateDirectories(dir).Select(d => Path.GetFileName(d)).ToList();

            // Example: for subfolders Pharos App, Data, Old and Tmp, one of four ends in " app", a
            // ratio of 0.25, so the root is canonical; one of five gives exactly 0.2, which is not
            // enough.
            var countedApps = subdirs.Count(d => d.ToLowerInvariant().EndsWith(" app"));

            return (countedApps > 0) && (((double)countedApps / subdirs.Count()) > 0.2);
        }

        private AppLogReader ResolveReaderFromFile(string file)
        {
            // Ties go to the earlier reader in Readers; a best score of 0 means no reader claims
            // the file, and null is returned.
            var readersScore = Readers.Select((d, indexer) => Tuple.Create(d.GuessThisIsMyFileScale100(file), indexer)).OrderByDescending(d => d.Item1).ThenBy(d => d.Item2).First();
            if (readersScore.Item1 == 0)
            {
                return null;
            }
            return Readers[readersScore.Item2];
        }

        public void ReadFileWithByteOffset(string filename, string device, string target, ref XyDataSeries<DateTime, double> data, long offset, out long newOffset)
        {
            var reader = ResolveReader(device);
            // newOffset is 0 when no reader matches the device.
            newOffset = 0;
            if (reader == null) { return; }
            reader.Read(filename, target, ref data, offset, out newOffset);
        }

        public XyDataSeries<DateTime, double> LoadMeasurements(DateTime fromDay, DateTime toDay, string device, string target)
        {
            var xyDataSeries = new XyDataSeries<DateTime, double>()
            {
                SeriesName = device + " " + target,
            };
            List<string> files = new List<string>();
            // One name per calendar day, with both ends included; days that map to the same path
            // are read only once after DistinctBy.
            for (var day = fromDay.Date; day <= toDay.Date; day = day.AddDays(1))
            {
                files.Add(GetLogFileName(day, device, target));
            }

            files = files.DistinctBy(d => d).ToList();

            foreach (var file in files)
            {
                var reader = ResolveReader(device);
                // An unknown device gets empty names from GetLogFileName, which never exist, so a
                // null reader is not used. Files are read in day order into one series, and
                // _Read's rising-time rule applies within each file only.
                if (File.Exists(file))
                {
                    reader.Read(file, target, ref xyDataSeries, 0, out var _);
                }
            }

            return xyDataSeries;
        }

        public string GetLogFileName(DateTime date, string device, string file)
        {
            var reader = ResolveReader(device);
            if (reader == null)
            {
                return "";
            }
            var logsDir = AppNameToLogsDir(reader.AppName);
            // Disk checks for other layouts run only for non-canonical roots.
            return reader.ResolveFileLocation(logsDir, device, file, date, fuzy: !IsRootDirCanonical);
        }

        private AppLogReader ResolveReader(string device)
        {

            // The colon in the test stops one app name from matching another that merely starts
            // with it.
            return Readers.FirstOrDefault(d => device.StartsWith(d.AppName + ":"));
        }

        public List<parameterDataView> GetDataTypes(string device)
        {
            var v = new List<parameterDataView>();
            var reader = ResolveReader(device);
            if (reader == null)
            {
                return v;
            }

            var logsDir = AppNameToLogsDir(reader.AppName);
            // Each returned name is a data type, not a file; the view uses it as both filename and
            // nicename, and duplicates across files are removed by filename.
            var allFilesWithData = reader.GetFilesForDataTypesLocation(logsDir, fuzy: !IsRootDirCanonical).SelectMany(d => ResolveReader(device).GetDataTypes(d));
            foreach (var file in allFilesWithData)
            {
                parameterDataView p = new parameterDataView()
                {
                    dimensions = 0,
                    filename = file,
                    nicename = file,
                    YValueMultiplier = 1,
                    unit = "",
                };
                v.Add(p);
            }
            v = v.DistinctBy(d => d.filename).OrderBy(d => d.nicename).ToList();
            return v;
        }

        private string AppNameToLogsDir(string appName)
        {
            // Non-canonical roots give every reader the same directory, so each reader's own file
            // probing decides which devices and files it claims.
            if (IsRootDirCanonical)
            {
                return Path.Combine(RootDir, appName, "Logs");
            }
            return RootDir;
        }

        private string IncognitoDevice(string appName)
        {
            return appName + ":Incognito";
        }

        public List<string> GetDevices()
        {
            List<string> devices = new List<string>();

            foreach (var reader in Readers)
            {
                var logsDir = AppNameToLogsDir(reader.AppName);
                if (!Directory.Exists(logsDir))
                { continue; }

                // Canonical roots treat every subfolder name as a serial; non-canonical roots use
                // the heuristic in GetDevicesForReaderNonCanonical.
                if (reader.LogsHasSNSubFolders)
                {
                    if (IsRootDirCanonical)
                    {
                        devices.AddRange(Directory.EnumerateDirectories(logsDir).Select(d => reader.AppName + ":" + Path.GetFileName(d)));
                    }
                    else
                    {
                        devices.AddRange(GetDevicesForReaderNonCanonical(reader, logsDir));
                    }
                }

                else
                {
                    string emptySNIncognitoDevice = IncognitoDevice(reader.AppName);
                    // Readers without serial folders get the single Incognito device, which is
                    // listed only if it yields data types.
                    if (GetDataTypes(emptySNIncognitoDevice).Count > 0)
                    {
                        devices.Add(emptySNIncognitoDevice);
                    }
                }

            }
            return devices.OrderBy(d => d).ToList();
        }

        /// <summary>
        /// If the folder has no subfolders, or any subfolder name contains 20YY-MM such as 2018-05,
        /// the folders are taken as dates and one Incognito device is used; otherwise each
        /// subfolder name becomes a serial. Devices that yield no data types are dropped, which
        /// opens files for every candidate.
        /// </summary>
        private List<string> GetDevicesForReaderNonCanonical(AppLogReader reader, string dir)
        {
            List<string> alldevices = new List<string>();
            Regex subfolderDateRegex = new System.Text.RegularExpressions.Regex("(20)([0-9]{2}-[0-9]{2})");

            List<string> devices = Directory.EnumerateDirectories(dir).Select(d => Path.GetFileName(d)).ToList();
            if (devices.Count == 0)
            {
                alldevices.Add(IncognitoDevice(reader.AppName));
            }
            else if (devices.Count(d => subfolderDateRegex.IsMatch(d)) > 0)
            {
                alldevices.Add(IncognitoDevice(reader.AppName));
            }
            else
            {
                alldevices.AddRange(devices.Select(d => reader.AppName + ":" + d));
            }

            var _temp = alldevices.Select(d => GetDataTypes(d)).ToList(); // we want to do this or else we also want to filter out bad prefixes. We shouldnt really check data types in this step though... bleh
            return alldevices.Where(d => GetDataTypes(d).Count() > 0).ToList();
        }

        /// <summary>
        /// Level and multiplier are ignored, and the full series is loaded.
        /// </summary>
        public XyDataSeries<DateTime, double> LoadMeasurementsMaybeSparse(DateTime fromDay, DateTime toDay, string device, string file, double yMultiplierMightBeIgnored, int level)
        {
            return LoadMeasurements(fromDay, toDay, device, file);
        }
    }
}
