/*
 * Reads dated device log files stored under a shared root as root/device/yyyy-MM/dd/file and turns
 * them into chart data: 0D text lines become time/value series, 2D lines become one XY curve per
 * timestamp, and PNG or LZ4 entries are listed or deserialized. Reads of past days go through a
 * binary cache under the application directory. Missing past-day files are kept in a 404 list,
 * saved to disk, so they are not looked up again. The static fileRoot must be set before the first
 * instance is built, because that constructor fills the static metadata, cache and 404 sets that
 * all instances share. Parameter lists come from a built-in table or from scanning month
 * directories, with the scan results stored as JSON.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Globalization;
using System.Data;
using System.Diagnostics;
using Newtonsoft.Json;
using MoreLinq;
using SciChart.Charting.Model.DataSeries;
using Utils;
using SyviMex.Metadata;
using Accord.Math;




namespace SyviMex {
    /// <summary>
    /// Gives the dated log tree both as the IMinimalReader interface and as a wider public API; all
    /// instances share the static cache and 404 state below.
    /// </summary>
    public class SylosLogFileReader : IMinimalReader {
		/// <summary>
		/// One selectable parameter: the log file name, its display name, unit, the factor applied
		/// to raw Y values, and its dimension (0 to 4).
		/// </summary>
		public class parameterDataView {
			public string filename { get; set; }
			public string nicename { get; set; }
			public string unit { get; set; }
			public double YValueMultiplier { get; set; }
			public int dimensions { get; set; }
		}

		/// <summary>
		/// Must be set before any instance is built; every log, cache and 404 path is derived from
		/// it, and the constructor throws while it is still null.
		/// </summary>
		public static string fileRoot { get; set; } = null;
		/// <summary>
		/// Makes the constructor's one-time setup run only for the first instance in the process.
		/// </summary>
		private static bool iAmFirst = true;
		/// <summary>
		/// Server paths known to be missing; readers return at once for these, and the set is saved
		/// line by line to 404.txt.
		/// </summary>
		private static HashSet<string> files404 = new HashSet<string>();
		/// <summary>
		/// Full paths of existing cache files; a server file is read from cache only when its
		/// mapped cache path is in this set.
		/// </summary>
		private static HashSet<string> cachedFiles = new HashSet<string>();
		/// <summary>
		/// Cache paths whose write is in progress; a path here is neither written a second time nor
		/// queued again by constructCache.
		/// </summary>
		private static List<string> cachingFilesNow = new List<string>();
		/// <summary>
		/// Device name prefixes, such as DIAG, that have rows in dataTypesDescription; filled once
		/// from its fifth column.
		/// </summary>
		private static HashSet<string> devicesWithDescriptions = new HashSet<string>();
		private static List<DeviceMetadata> MetaData { get; set; } = new List<DeviceMetadata>();

		/// <summary>
		/// Gap threshold for a device, used to insert NaN breaks into series. It falls back to the
		/// 80 s default when the device has no metadata entry or a value of zero or less.
		/// SingleOrDefault expects at most one entry per device.
		/// </summary>
		private double MaxSecondsBetweenMeasurements(string device) {
			var metaData = MetaData.SingleOrDefault(d => d.Device == device);
			if (metaData == null || metaData.MaxSecondsBetweenMeasurements <= 0d) return maxSecondsBetweenMeasurementsDefault;
			return metaData.MaxSecondsBetweenMeasurements;
		}

		/// <summary>
		/// Suffix added before the extension to name reference files, e.g. Energy.txt becomes
		/// Energy__Reference.txt.
		/// </summary>
		public static string ReferenceFileNameEnd { get { return "__Reference"; } }

		/// <summary>
		/// The cache mirrors the server tree under the application's base directory, so cache
		/// contents stay on each machine.
		/// </summary>
		private string fileRootCache { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache"); } }
		private string files404File { get { return Path.Combine(fileRootCache, "404.txt"); } }
		/// <summary>
		/// Pattern that GetLogFileName fills in; the "/" separators are why getDateTimeFromFileName
		/// accepts both slash kinds.
		/// </summary>
		public string FilePathFormat {
			get {
				return fileRoot+"/$device$/$year$-$month$/$day$/$file$";
			}
		}
		public bool dontCreateCache { get; set; }
		/// <summary>
		/// Taken as "server down" when the root directory cannot be reached; this stops missing
		/// files from being put on the 404 list during an outage.
		/// </summary>
		public bool isServerDown {
			get {
				return !FileSystemHelpers.DirectoryExists(fileRoot);
			}
		}

		//WARNING! NO TABS IN NICENAMES OR UNITS
        private string dataTypesDescription = @"Beam center X of reference.txt	Beam CX (-ref)	µm	1	DIAG
Beam center Y of reference.txt	Beam CY (-ref)	µm	1	DIAG
Beam diameter X of reference.txt	Beam DX (-ref)	µm	1	DIAG
Beam diameter Y of reference.txt	Beam DY (-ref)	µm	1	DIAG
Beam diameter X.txt	Beam DX	µm	1	DIAG
Beam diameter Y.txt	Beam DY	µm	1	DIAG
Energy.txt	Energy	µJ	1000000	DIAG
Energy average.txt	Energy average	µJ	1000000	DIAG
Energy STD2k.txt	Energy Std 2 Seconds	%	1	DIAG
Energy STD3600k.txt	Energy Std 1 Hour	%	1	DIAG
Energy of reference.txt	Energy (-ref)	µJ	1000000	DIAG
Spectrum center.txt	Spectrum Center	nm	1	DIAG
Spectrum width.txt	Spectrum Width	nm	1	DIAG
InputEnergyAveraged.txt	Input Energy	µJ	1000000	POWERLOCKER
OutputEnergyAveraged.txt	Output Energy	µJ	1000000	POWERLOCKER
PumpWaveplatePosition.txt	Pump WP Pos	steps	1	POWERLOCKER
PumpWaveplateTransmittance.txt	Pump WP Trans	unitless	1	POWERLOCKER
SeedWaveplatePosition.txt	Seed WP Pos	steps	1	POWERLOCKER
SeedWaveplateTransmittance.txt	Seed WP Trans	unitless	1	POWERLOCKER";

        private double maxSecondsBetweenMeasurementsDefault = 80;

        /// <summary>
        /// Throws if fileRoot is unset. Only the first instance loads metadata, creates the cache
        /// folder and reads the cache and 404 lists; later instances reuse the static state.
        /// </summary>
        public SylosLogFileReader() {

			if (fileRoot == null) throw new ArgumentNullException("static property fileRoot should be initialized before usage of this class!");
            if (iAmFirst) {
				iAmFirst = false;

				MetaData = MetaDataReader.ReadDevices(fileRoot);

				Directory.CreateDirectory(fileRootCache);
                updateCacheFileList();
                load404FilesFromFile();
				// Trim removes the trailing carriage return that a CRLF source file leaves on
				// every row but the last, so the fifth field compares cleanly.
				foreach (var x in dataTypesDescription.Split('\n').ToList().Select(x => x.Trim())) {
					var sp = x.Split('\t');
                    devicesWithDescriptions.Add(sp[4]);
				}
				
			}





        }

        /// <summary>
        /// Only days before today are cached, because today's server file may still grow; paths
        /// without a parseable date are never cached.
        /// </summary>
        private bool shouldFileBeCached(string file) {
            if (dontCreateCache) return false;
            var t = getDateTimeFromFileName(file);
            if (t == null) return false;
            return t < DateTime.Now.Date;
        }

		/// <summary>
		/// Collects bookmarks from Bookmarks.txt in the fixed folders DIAG0 to DIAG14 under the
		/// root, skips folders without the file, and returns them sorted by time.
		/// </summary>
		public List<sylosBookmark> getBookmarks() {
			List<string> files = new List<string>();
			for(int i = 0; i < 15; i++) {
				files.Add(Path.Combine(fileRoot, "DIAG" + i, "Bookmarks.txt"));
			}

           List<sylosBookmark> result = new List<sylosBookmark>();

			foreach (var x in files) {
				if(File.Exists(x))
                    readBookmarksFile(x, ref result);
			}

            result = result.OrderBy(x => x.time).ToList();

			return result;
        }

		/// <summary>
		/// Each line is split at its first comma into an invariant-culture time and free text, and
		/// the parent folder name becomes the bookmark's device. A line that fails to parse throws,
		/// which ends the reading of that file; bookmarks already added stay in the list.
		/// </summary>
		private void readBookmarksFile(string file, ref List<sylosBookmark> bookmarks) {

                        try
			{
                                var dev = Path.GetFileName(Path.GetDirectoryName(file));
				using (FileStream fs = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				using (StreamReader sr = new StreamReader(fs)) {
                                
                                	// Set before any read, so reading starts at the top of the
                                	// file.
                                	sr.BaseStream.Position = 0;
                                        while (!sr.EndOfStream) {
                                        	string line = sr.ReadLine();
        					int pos = line.IndexOf(",");
        					if (pos != -1) {
        						sylosBookmark b = new sylosBookmark(DateTime.Parse(line.Substring(0, pos), CultureInfo.InvariantCulture), dev, line.Substring(pos + 1));
        						bookmarks.Add(b);
                                			
        					}
                                        }
				}
                                
			}
			catch (Exception e) {
				Trace.WriteLine("exception swallow while bookmarks reading file: " + file + "\n" + e.Message);
			}
		}

        /// <summary>
        /// Maps a server path to its cache path by swapping the root prefix for the cache folder
        /// and the extension for bin, bin1D or bin2D (from .txt, .txt1D, .txt2D). It returns null
        /// when no date can be taken from the path, and callers treat that as "not cacheable".
        /// </summary>
        private string serverFileToCacheFile(string file) {
            var t = getDateTimeFromFileName(file);
            if (t == null) return null;
            var x = file.Replace(fileRoot, fileRootCache);
            var extension= Path.GetExtension(x);
            var newExtension = "bin";
            if (extension == ".txt1D") newExtension += "1D";
            if (extension == ".txt2D") newExtension += "2D";

            return Path.ChangeExtension(x,newExtension);
        }

		/// <summary>
		/// Checks the 404 list, then the cache, then the server, and appends the results to data. A
		/// server read also writes a cache file when shouldFileBeCached allows it.
		/// </summary>
		public void readFile1D(string file, double yMultiplier, ref XyDataSeries<DateTime, double> data) {
			if (files404.Contains(file)) return;
            var cachedFile = serverFileToCacheFile(file);
			if (cachedFile != null && cachedFiles.Contains(cachedFile)) {
				readFile1DCache(cachedFile, yMultiplier, ref data);
			} else {
				readFile1DServer(file,yMultiplier,ref data, shouldFileBeCached(file));
			}
		}


		/// <summary>
		/// Follows the same steps as readFile1D for 2D curves: 404 list, then cache, then server
		/// with possible caching.
		/// </summary>
		public void readFile2D(string file, ref  List<measurement2D> data) {
			if (files404.Contains(file)) return;
			var cachedFile = serverFileToCacheFile(file);
			if (cachedFile != null && cachedFiles.Contains(cachedFile)) {
				readFile2DCache(cachedFile, ref data);
			} else {
				readFile2DServer(file, ref data,shouldFileBeCached(file));
			}

		}

		/// <summary>
		/// Rebuilds the cached-file set from disk, creating the folder first so the scan does not
		/// fail on a first run.
		/// </summary>
		private void updateCacheFileList() {
			cachedFiles.Clear();
			Directory.CreateDirectory(fileRootCache);
			foreach (var f in Directory.GetFiles(fileRootCache, "*.bin", SearchOption.AllDirectories)) {
                cachedFiles.Add(f);
			}
		}
   
       
      	
        /// <summary>
        /// Lists the LZ4 files of a 4D parameter folder for each day in the range, each with the
        /// time of day read from its file name.
        /// </summary>
        public List<MeasurementFile> Get4DMeasurements(DateTime fromDay, DateTime toDay, string device, string file) {
            return GetSingleMeasurementFiles(fromDay, toDay, device, file, "lz4");
        }

        /// <summary>
        /// For each day, the log path built for the day is treated as a folder and its files with
        /// the given extension are listed. The first eight characters of each file name must be
        /// HH-mm-ss; for example 14-05-09_a.png gives 14:05:09 on that day. Names that cannot be
        /// parsed are skipped without a message. A leading dot on the extension is removed.
        /// </summary>
        private List<MeasurementFile> GetSingleMeasurementFiles(DateTime fromDay, DateTime toDay, string device, string file, string extension) {
                        var result = new List<MeasurementFile>();
                        if (extension.StartsWith(".")) extension = extension.Substring(1);
			for (DateTime t = fromDay; t <= toDay; t = t.AddDays(1)) {
				var fileName = GetLogFileName(t, device, file);
				if (FileSystemHelpers.DirectoryExists(fileName)) {
					var files = Directory.GetFiles(fileName,$"*.{extension}",SearchOption.TopDirectoryOnly);
					foreach (var singleFile in files) {
						try {
							var seconds4digit = Path.GetFileNameWithoutExtension(singleFile);
							seconds4digit = seconds4digit.Substring(0, 8);

							var dt = DateTime.ParseExact(t.ToString("yyyy-MM-dd") + " " + seconds4digit, "yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);

                            result.Add(new MeasurementFile(dt) { FilePath = singleFile });

                            
                            
						}
						catch {
							

						}
						
					}

				}

			}

			return result;

        }


        /// <summary>
        /// Same listing as Get4DMeasurements, for PNG files.
        /// </summary>
        public List<MeasurementFile> GetPNGFiles(DateTime fromDay, DateTime toDay, string device, string file) {
            return GetSingleMeasurementFiles(fromDay, toDay, device, file, "png");
        }
        [Obsolete("Prefer to use  List<MeasurementFile> GetPNGFiles")]
        public List<sylosPngFile> getPNGFiles(DateTime fromDay, DateTime toDay, string device, string file) {
            
             
            return GetSingleMeasurementFiles(fromDay, toDay, device, file, "png").Select(d => new sylosPngFile(d.Time) { filePath = d.FilePath }).ToList();

        }

        /// <summary>
        /// Loads the saved 404 list, one path per line. If 404.txt does not exist yet, an empty one
        /// is created so that later appends have a file to write to.
        /// </summary>
        private void load404FilesFromFile() {
        	files404.Clear();
        	if (File.Exists(files404File)) {
				using (FileStream fs = File.Open(files404File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				using (StreamReader sr = new StreamReader(fs)) {
					while (!sr.EndOfStream) {
						string line = sr.ReadLine();
						files404.Add(line);
					}
                                
				}
				
        	} else File.Create(files404File).Dispose();
        }
        
        /// <summary>
        /// Deletes every file under the cache folder, 404.txt included, and ignores files that
        /// cannot be deleted. The in-memory 404 set is left as it is; Clear404ListInRam clears
        /// that.
        /// </summary>
        public void clearCache() {
            cachedFiles.Clear();
            foreach (var f in Directory.GetFiles(fileRootCache, "*", SearchOption.AllDirectories)) {
                try {
                    File.Delete(f);
                }
                catch {
                }
            }
        }

        /// <summary>
        /// Only the in-memory set is cleared; 404.txt is untouched, so a new first instance in a
        /// later process would load it again.
        /// </summary>
        public static void Clear404ListInRam() {

            files404.Clear();
        }

		/// <summary>
		/// Raised at the end of constructCache, including when it stops early on cancellation.
		/// </summary>
		public event EventHandler cacheConstructionFinished;

     
		/// <summary>
		/// Builds parameter entries by scanning month folders (names seven characters long, like
		/// yyyy-MM) or by reading the per-month JSON written by an earlier scan. The JSON is used
		/// for past months, or for the current month too when useCachedTypes is set; otherwise the
		/// folder is scanned and the JSON is rewritten, with access-denied errors ignored. Unit is
		/// UNKNOWN and the multiplier 1 for every entry.
		/// </summary>
		private List<parameterDataView> getDataTypesForDeviceWithoutDescription(string device,int dimension, bool useCachedTypes,bool lastMonthOnly) {
			List<parameterDataView> result = new List<parameterDataView>();
			var deviceDir = Path.Combine(fileRoot, device);
			if (!Directory.Exists(deviceDir)) return new List<parameterDataView>();

			IEnumerable<string> monthDirs = Directory.EnumerateDirectories(deviceDir, "*").Where(x => Path.GetFileName(x).Length == 7);
			if(lastMonthOnly)
				monthDirs = monthDirs.OrderByDescending(x => x).Take(1);
            List<string> files = new List<string>();
            var thisMonth = DateTime.Now.Year.ToString() + "-" + DateTime.Now.Month.ToString("00");
			foreach (var dir in monthDirs) {
                var metadataFile = Path.Combine(dir, ".metadata", "devices_d"+dimension.ToString()+".json");
                if (File.Exists(metadataFile) && (useCachedTypes || Path.GetFileName(dir) != thisMonth) ) {
                    var r = JsonConvert.DeserializeObject<List<parameterDataView>>(File.ReadAllText(metadataFile));
                    // The "01" day segment only completes the path; later steps use just the file
                    // name and extension.
                    files.AddRange(r.Select(x => Path.Combine(dir,"01",x.filename)));
				}
                else {
                    var dirNames = GetFileOrDirNames(dimension, dir);
                    files.AddRange(dirNames);
                    try {
                        Directory.CreateDirectory(Path.GetDirectoryName(metadataFile));
                        File.WriteAllText(metadataFile, JsonConvert.SerializeObject(dirNames.Select(x => new parameterDataView() { filename = Path.GetFileName(x) }), Formatting.Indented));

                    }
                    catch(UnauthorizedAccessException) {

					}

                }
			}

			// Only plain .txt files count as 0D parameters, and reference files are left out so
			// they are not listed next to their base parameter.
			if (dimension == 0) {
                //Filter out __reference files
                files = files.Where(x => x.EndsWith(".txt") && !x.EndsWith(ReferenceFileNameEnd + ".txt")).ToList();
            }
			if (files.Count > 0) {
                
                for(int i = 0; i < files.Count; i++) { 
					var x = new parameterDataView();
					x.filename = Path.GetFileName(files[i]);

					// For PNG and 4D entries the last four characters are cut; for other entries
					// the real extension is removed.
					if (dimension == 3)
						x.nicename = x.filename.Substring(0, Math.Max(x.filename.Length - 4,0));//remove ".png"
					else if (dimension == 4)
						x.nicename = x.filename.Substring(0, Math.Max(x.filename.Length - 4, 0));//remove ".lz4"
					else x.nicename = Path.GetFileNameWithoutExtension(x.filename);
					
					x.unit = "UNKNOWN";
					x.YValueMultiplier = 1;
					x.dimensions = dimension;
					result.Add(x);
				}

				// The same parameter usually shows up in several months or days, so entries are
				// reduced to one per file name before being sorted by display name in descending
				// order.
				result = result.DistinctBy(x => x.filename).ToList();

				result = result.OrderByDescending(x => x.nicename).ToList();
				return result;
			}
			
			return result;

		}

        /// <summary>
        /// Chooses the search pattern by dimension: *.txt for 0, *.txt1D, *.txt2D, or name patterns
        /// for PNG (3) and 4D (4). For 3 and up, file system entries are returned instead of files
        /// only. Returns an empty array when the folder cannot be reached.
        /// </summary>
        private static string[] GetFileOrDirNames(int dimension, string dir) {
                string filter = "*.txt";
                if (dimension == 1) filter = "*.txt1D";
                if (dimension == 2) filter = "*.txt2D";
                if (dimension == 3) filter = "*_PNG*"; //Strictly directories, not files!!
                if (dimension == 4) filter = "*_4D*"; //Strictly directories, not files!!
                
				if(FileSystemHelpers.DirectoryExists(dir))
					if(dimension>=3)
					return Directory.GetFileSystemEntries(dir, filter, SearchOption.AllDirectories);
				else
					return Directory.GetFiles(dir, filter, SearchOption.AllDirectories);
				else return new string[0];
                
        }

		/// <summary>
		/// Takes the non-digit prefix of the device name (DIAG3 gives DIAG; DEVICE is treated as
		/// DIAG). For 0D parameters with a known prefix it returns the matching rows of the
		/// built-in table with their units and multipliers; in all other cases it scans the
		/// device's folders.
		/// </summary>
		public List<parameterDataView> getDataTypes(string device, int dimension, bool useCacheForCurrentMonth =false, bool lastMonthOnly=true) {

			var availableTypes = dataTypesDescription.Split('\n').ToList().Select(x => x.Trim());
			var withoutnumber = Regex.Match(device, "^[^\\d]+").Value;
			if (withoutnumber == "DEVICE") withoutnumber = "DIAG";

			if (dimension == 0 && devicesWithDescriptions.Contains(withoutnumber)) {

				List<parameterDataView> result = new List<parameterDataView>();
				foreach (var line in availableTypes) {
					var unit = new parameterDataView();
					var sp = line.Split('\t');
					unit.filename = sp[0];
					unit.nicename = sp[1];
					unit.unit = sp[2];
					unit.dimensions = 0;
					unit.YValueMultiplier = double.Parse(sp[3], CultureInfo.InvariantCulture);
					if (withoutnumber == sp[4])
						result.Add(unit);
				}
				return result;
			}
			else return getDataTypesForDeviceWithoutDescription(device,dimension,useCacheForCurrentMonth,lastMonthOnly);
		}

		/// <summary>
		/// Warms the cache by reading every 0D parameter of every device for each day in the range,
		/// with multiplier 1, and throwing away the returned series; the cache write is what
		/// counts. Cancellation is checked at every loop level.
		/// </summary>
		public void constructCache(DateTime fromDay, DateTime toDay,System.Threading.CancellationToken cancel ) {
			var devices = getDevices();
                        //Temporary solution for buggy behavior
                        if(toDay> DateTime.Now.Date) {
                            toDay = DateTime.Now.Date.AddSeconds(-1);
                        }
			for (int i = 0; i < devices.Count; i++) {
				if (cancel.IsCancellationRequested) break;
				var types = getDataTypes(devices[i], 0, false,false);
				for (int k = 0; k < types.Count; k++) {
					if (cancel.IsCancellationRequested) break;
					for (DateTime t = fromDay.Date; t <= toDay.Date; t = t.AddDays(1)) {
						if (cancel.IsCancellationRequested) break;
						string file = GetLogFileName(t, devices[i], types[k].filename);
                        var cachedFileName = serverFileToCacheFile(file);

                        
                        // Paths already cached or being written are skipped, so running the method
                        // again only fills in the gaps.
                        if (!cachedFiles.Contains(cachedFileName) && !cachingFilesNow.Contains(cachedFileName)) {
                            var data = new XyDataSeries<DateTime, double>();
							readFile1D(file, 1, ref data);
						}
					}
				}
			}
			if (cacheConstructionFinished != null) cacheConstructionFinished(this, null);
		}

		/// <summary>
		/// True when the path relative to fileRoot starts with "thermologger", ignoring case. Such
		/// files are never added to the 404 list. The Substring skips the one separator character
		/// after the root.
		/// </summary>
		private bool isFileThermoLoggerFile(string  file) {
			if (file.StartsWith(fileRoot)) {
				var trim = file.Substring(fileRoot.Length + 1);
				Trace.WriteLine(trim);
				if (trim.ToLowerInvariant().StartsWith("thermologger")) return true;

				
			return false;
			}
			return false;
		}

		/// <summary>
		/// Reads a server file and appends its points to data; with cacheFile set, it also saves
		/// just the points this call added. A missing file goes on the 404 list only if it is dated
		/// before today, the root can be reached, and it is not a thermologger file. Today's files
		/// and files missing during an outage may still appear later.
		/// </summary>
		private void readFile1DServer(string file,double yMultiplier, ref XyDataSeries<DateTime, double> data,bool cacheFile ) {
            if (files404.Contains(file)) return;

			if (!File.Exists(file)) {
                //adding file to "do not touch" list only if it can not be created on remote storage later
				//otherwise, file can appear over time, and should be loaded anward, no need to cache "file not found" result
				var date = getDateTimeFromFileName(file);
				if (date != null && date < DateTime.Now.Date && !isServerDown && !isFileThermoLoggerFile(file)) {
					files404.Add(file);
					try {
					File.AppendAllText(files404File, file + Environment.NewLine);
					}
					catch {
						
					}
					Trace.WriteLine("adding file to 404 blacklist: " + file);
				}
				return;
			}
            
            Trace.WriteLine("loading file: " + file);
			var beforeCount = data.Count;
			long fileSize;
			readFile1DServerDontCreateCache(file, yMultiplier, ref data, out fileSize, 0);
			var afterCount = data.Count;
			if (cacheFile && afterCount - beforeCount > 0) { //cache size must be greater than 1 and there must be more data in new data series
                var cachedFile = serverFileToCacheFile(file);
                if(cachedFile==null) { 
                   Trace.WriteLine("cache file filenaming major fuckup: serverFileName: " + file + " cachedFileName: " + cachedFile);
                    return;
                }
                // The new points are those after beforeCount. They are divided by yMultiplier
                // again so the cache holds raw values, and readFile1DCache multiplies them back
                // with the caller's factor. Example: a raw 0.0005 appended as 500 with 1000000 is
                // cached as 0.0005. NaN break points stay NaN.
                var times = data.XValues.ToArray();
				var vals = data.YValues.ToArray();

				var tSeg = new ArraySegment<DateTime>(times, beforeCount, afterCount - beforeCount).ToArray();
				var vSeg = Accord.Math.Elementwise.Divide(new ArraySegment<double>(vals, beforeCount, afterCount - beforeCount).ToArray(),yMultiplier);
				
				var xyData = new XyDataSeries<DateTime, double>();
				xyData.Append(tSeg, vSeg);
				writeCacheFile(cachedFile, xyData);

			}
		}

		/// <summary>
		/// The 2D form of readFile1DServer, with the same 404 rules. It caches only the
		/// measurements this call added, starting at beforeCount.
		/// </summary>
		private void readFile2DServer(string file, ref List<measurement2D> data, bool cacheFile) {
			if (files404.Contains(file)) return;
			if (!File.Exists(file)) {
				var date = getDateTimeFromFileName(file);
				if (date != null && date < DateTime.Now.Date && !isServerDown && !isFileThermoLoggerFile(file)) {
					files404.Add(file);
					try {
						File.AppendAllText(files404File, file + Environment.NewLine);
					}
					catch {

					}
					Trace.WriteLine("adding file to 404 blacklist: " + file);
				}
				return;
			}

			Trace.WriteLine("loading file: " + file);
			var beforeCount = data.Count;
			long fileSize;
			readFile2DServerDontCreateCache(file, ref data, out fileSize,0);
			var afterCount = data.Count;
			if (cacheFile && afterCount - beforeCount > 0) { //cache size must be greater than 1 and there must be more data in new data series
                
                var cachedFile = serverFileToCacheFile(file);
                if(cachedFile==null) { 
                   Trace.WriteLine("cache file filenaming major fuckup: serverFileName: " + file + " cachedFileName: " + cachedFile);
                    return;
                }
				writeCacheFile2D(cachedFile, data, beforeCount, afterCount - beforeCount);
			}
		}

        /// <summary>
        /// Writes measurements offset to offset+count-1 as records: an 8-byte DateTime.ToBinary
        /// time, an 8-byte point count, then all X doubles and then all Y doubles. readFile2DCache
        /// reads this same layout. A path that is already being written is skipped.
        /// </summary>
        private void writeCacheFile2D(string cachedFile, List<measurement2D> data, int offset, int count) {
			if (cachingFilesNow.Contains(cachedFile)) return;
			cachingFilesNow.Add(cachedFile);
			Trace.WriteLine("creating cache file: "+ cachedFile);
			Directory.CreateDirectory(Path.GetDirectoryName(cachedFile));
			try {

				using (FileStream fs = File.Open(cachedFile, FileMode.Create))
				using (BinaryWriter sw = new BinaryWriter(fs)) {
					for (int i = offset; i < offset + count; i++) {
						var d = data[i];
						sw.Write(d.time.ToBinary());

						sw.Write((Int64)d.data.Count);
						var arrX = d.data.XValues.ToArray();
						var arrY = d.data.YValues.ToArray();
						for (int k = 0; k < arrX.Length; k++) {
							sw.Write(arrX[k]);
						}
						for (int k = 0; k < arrX.Length; k++) {
							sw.Write(arrY[k]);
						}


					}

				}

                
				// Only a finished write puts the path in cachedFiles, so readers never use a
				// half-written cache file.
				cachedFiles.Add(cachedFile);
				cachingFilesNow.Remove(cachedFile);

			}
			catch (Exception e) {
				Trace.WriteLine("exception swallow while writing binary cache file: " + cachedFile + "\n" + e.Message);
			}

		}

		/// <summary>
		/// Writes each point as 16 bytes, an 8-byte DateTime.ToBinary value followed by an 8-byte
		/// double, in the layout readFile1DCache expects. Values are written as given, so the
		/// caller passes raw values that are not yet multiplied.
		/// </summary>
		private void writeCacheFile(string cachedFile, XyDataSeries<DateTime, double> data) {
			if (cachingFilesNow.Contains(cachedFile)) return;
			cachingFilesNow.Add(cachedFile);
			Trace.WriteLine("creating cache file: "+ cachedFile);
			Directory.CreateDirectory(Path.GetDirectoryName(cachedFile));
			try {

				using (FileStream fs = File.Open(cachedFile, FileMode.Create))
				using (BinaryWriter sw = new BinaryWriter(fs)) {
					for (int i = 0; i < data.Count; i++) {
						DateTime t = data.XValues[i];
						sw.Write(t.ToBinary());
						sw.Write(data.YValues[i]);
						
					}

				}

                
				cachedFiles.Add(cachedFile);
				cachingFilesNow.Remove(cachedFile);

			}
			catch (Exception e ) {
				Trace.WriteLine("exception swallow while writing binary cache file: " + cachedFile + "\n" + e.Message);
			}
			

			
		}

        /// <summary>
        /// Reads a 0D file directly, bypassing the 404 list and the cache. fileSize returns the
        /// stream length, so a caller can pass it back as byteOffset to read only lines appended
        /// since the last call.
        /// </summary>
        public void readFile1DWithByteOffset(string file, double yMultiplier, ref XyDataSeries<DateTime, double> data, long byteOffset, out long fileSize) {
            readFile1DServerDontCreateCache(file, yMultiplier,ref data , out fileSize, byteOffset);
            
        }

		/// <summary>
		/// Takes the device name as the folder three levels above the file
		/// (root/device/yyyy-MM/dd/file) to find its gap threshold, and opens the file with shared
		/// read/write access so a logger can still append to it. On any exception, fileSize stays 0
		/// and the points appended so far are kept.
		/// </summary>
		private void readFile1DServerDontCreateCache(string file, double yMultiplier, ref XyDataSeries<DateTime, double> data, out long fileSize, long byteOffset =0) {
			fileSize = 0;
			if (!File.Exists(file)) return;

                try {
				var maxSecondsBetweenMeasurements = MaxSecondsBetweenMeasurements(Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(file)))));
				
				
                
				using (FileStream fs = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				using (StreamReader sr = new StreamReader(fs)) {
					
                                    fileSize = ReadFile1DInner(file, yMultiplier, ref data, byteOffset, maxSecondsBetweenMeasurements, sr);

					
				}
                
			}
			catch (Exception e) {
				Trace.WriteLine("exception swallow while reading file: " + file + "; line number: N/A" + "\n" + e.Message);
			}
		}

        /// <summary>
        /// Parses comma-separated lines from byteOffset on and ignores lines with fewer than three
        /// fields. A line whose time does not parse is logged and skipped. Only strictly rising
        /// times are kept. The value is the text before the first ';' in the third field,
        /// multiplied by yMultiplier. Any type other than 0D throws. Returns the stream length for
        /// the next offset.
        /// </summary>
        public static long ReadFile1DInner(string file, double yMultiplier, ref XyDataSeries<DateTime, double> data, long byteOffset, double maxSecondsBetweenMeasurements, StreamReader sr) {
			DateTime prevTime = DateTime.MinValue;
                        // Setting the base stream position works because the reader has not
                        // buffered anything yet; the offset must fall on a line start.
                        sr.BaseStream.Position = byteOffset;
			int lineCounter = 0;
			while (!sr.EndOfStream) {
				var line = sr.ReadLine().Split(',');
				lineCounter++;
				if (line.Length >= 3) {
					DateTime t=DateTime.MinValue;
					try {
						t = DateTime.Parse(line[0], CultureInfo.InvariantCulture);
					}
					catch (Exception e) {
						Trace.WriteLine("exception swallow while reading file (parsing datetime): " + file + "; line number: " + lineCounter + " DateTime string:" + line[0] +" \n" + e.Message);
						continue;
					}
					if (t.Ticks > prevTime.Ticks) {
						if (line[1] == "0D") {//Line like"2016-11-0217:44:0210,0D,6046.9", or  "2016-11-0217:44:0210,0D,1.62198;2,22E-05,1.62116;2,22E-05,1.62137;2,22E-05" 
							// A start-of-day break is added only on a read from the start of the
							// file. Example with the 80 s default: a first point at 00:02:00 is
							// 120 s after midnight, so a NaN is put one tick before it.
							if (prevTime == DateTime.MinValue && byteOffset == 0) {
								//inserting nan points in order to interrupt lines in graph
								//appending in the beginning of the day only if there are no points earlier for the device
								//or points are earlier, but over the threshold
								if((t - new DateTime(t.Year,t.Month,t.Day)).TotalSeconds > maxSecondsBetweenMeasurements) {
									var tt = t.AddTicks(-1);
									data.Append(tt, double.NaN);
								}
							}
							// For a gap within the file, the NaN goes one tick after the earlier
							// point; e.g. points 100 s apart with an 80 s threshold get a break
							// between them.
							if(prevTime != DateTime.MinValue) {
								if((t - prevTime).TotalSeconds > maxSecondsBetweenMeasurements) {
									var tt = prevTime.AddTicks(1);
                                                                        data.Append(tt, double.NaN);
								}
							}
							double res = double.Parse(line[2].Split(';')[0],CultureInfo.InvariantCulture);
							data.Append(t, res*yMultiplier);
						}
						else {
							//Completely new log format!
							throw new NotImplementedException();
						}
                        prevTime = t;
					}

				}
			}

			return sr.BaseStream.Length;
		}









		/// <summary>
		/// The 2D form of readFile1DWithByteOffset, also bypassing the 404 list and the cache.
		/// </summary>
		public void readFile2DWithByteOffset(string file, ref List<measurement2D> data, long byteOffset,out long fileSize) {

			readFile2DServerDontCreateCache(file,ref data,out fileSize,byteOffset);

		}




		/// <summary>
		/// Reads one 2D file per day in the range, cache or server, into a single list in day
		/// order.
		/// </summary>
		public List<measurement2D> LoadMeasurements2D(DateTime fromDay, DateTime toDay, string device, string file) {
			List<measurement2D> result = new List<measurement2D>();

			for (DateTime t = fromDay.Date; t <= toDay.Date; t = t.AddDays(1)) {
				string fileName = GetLogFileName(t, device, file);
				readFile2D(fileName, ref result);

			}

			return result;

		}

		/// <summary>
		/// Parses lines of the form time,2D,pair,pair,...; each pair field loses its first and last
		/// character and is split at ';' into X and Y, so (1.5;2.0) gives 1.5 and 2.0. Only
		/// strictly rising times are kept. A missing file, a bad time or another type ends the read
		/// through the catch, and fileSize then stays 0.
		/// </summary>
		private void readFile2DServerDontCreateCache(string file, ref List<measurement2D> data, out long fileSize,long byteOffset =0) {

			fileSize = 0;
                
			try {

                     
				using (FileStream fs = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				using (StreamReader sr = new StreamReader(fs)) {
					DateTime prevTime = DateTime.MinValue;
                                        sr.BaseStream.Position = byteOffset;
					int lineCounter = 0;
					while (!sr.EndOfStream) {
						string lin = sr.ReadLine();
						var line = lin.Split(',');
						lineCounter++;
						if (line.Length >= 3) {
							DateTime t = DateTime.Parse(line[0], CultureInfo.InvariantCulture);
							if (t.Ticks > prevTime.Ticks) {
								if (line[1] == "2D") {

									var m = new measurement2D(t);
                                                                        
									for (int i = 2; i < line.Length; i++) {
										var pair = line[i].Split(';');
										var x = double.Parse(pair[0].Substring(1, pair[0].Length - 1), CultureInfo.InvariantCulture);
										var y = double.Parse(pair[1].Substring(0, pair[1].Length-1), CultureInfo.InvariantCulture);

										m.data.Append(x, y);
									}
									data.Add(m);
								}
								else throw new NotImplementedException();

								prevTime = t;
							}

						}
					}

					fileSize = sr.BaseStream.Length;
				}
                
			}
			catch (Exception e) {
				Trace.WriteLine("exception swallow while reading file: " + file + "\n" + e.Message);
			}
		}

		/// <summary>
		/// Deserializes an LZ4-compressed MessagePack file. A read or decode failure is logged and
		/// gives an empty Measurement4D; any extension other than .lz4 throws.
		/// </summary>
		private Measurement4D ReadFile4DServerDontCreateCache(string file) {
                    Measurement4D newValue;
			if (Path.GetExtension(file) == ".lz4") {
				try {
					newValue = MessagePack.LZ4MessagePackSerializer.Deserialize<Measurement4D>(File.ReadAllBytes(file));
				}
				catch (Exception e) {
					Trace.WriteLine("failed to read file: " + file);
					exceptionLogger.logException(e);
					newValue = new Measurement4D();
				}

			}
			else throw new NotImplementedException();

                    return newValue;

                
		}

        public Measurement4D ReadFile4D(string file){
            return ReadFile4DServerDontCreateCache(file);
        }

		/// <summary>
		/// Reads 16-byte records (time, raw value) and multiplies each value by yMultiplier.
		/// Example: a 160-byte file gives 10 points. Returns without change if the path is not in
		/// cachedFiles or the file has vanished.
		/// </summary>
		private void readFile1DCache(string file, double yMultiplier, ref XyDataSeries<DateTime, double> data) {
			if (!cachedFiles.Contains(file)) return;
			if (!File.Exists(file)) {
				Trace.WriteLine("cache 404: " + file);
				return;
			}
			Trace.WriteLine("loading file from cache: " + file);
			var bytes = File.ReadAllBytes(file);
			DateTime[] newTimes;
			double[] newValues;

			newTimes = new DateTime[bytes.Length / 8 / 2];
			newValues = new double[newTimes.Length];

			for (int i = 0; i < bytes.Length; i += 16) {
				newTimes[i / 8 / 2] = DateTime.FromBinary(BitConverter.ToInt64(bytes, i));
				newValues[i / 8 / 2] = (BitConverter.ToDouble(bytes, i + 8))*yMultiplier;
			}
			data.Append(newTimes, newValues);
		}

		/// <summary>
		/// Walks variable-length records: an 8-byte time, an 8-byte count n, then n X values and n
		/// Y values. The next record starts 16 + 16n bytes later, e.g. 64 bytes on for n = 3.
		/// </summary>
		private void readFile2DCache(string file, ref List<measurement2D> data) {
			if (!cachedFiles.Contains(file)) return;
			if (!File.Exists(file)) {
				Trace.WriteLine("cache 404: " + file);
				return;
			}
			Trace.WriteLine("loading file from cache: " + file);
			var bytes = File.ReadAllBytes(file);
			
			for(int i = 0;i<bytes.Length;) {
				DateTime t = DateTime.FromBinary(BitConverter.ToInt64(bytes, i));
				Int32 length = (Int32)BitConverter.ToInt64(bytes, i+8);
				double[] x = new double[length];
				double[] y = new double[length];
                for (int j = 0; j < length; j++) {
                    x[j] = BitConverter.ToDouble(bytes, i + 16 + j * 8);
                    if (Double.IsNaN(x[j])) Trace.WriteLine("x nan k=" + j);
                }
                for (int j = 0; j < length; j++) {
                    y[j] = BitConverter.ToDouble(bytes, i + 16 + (length+j) * 8);
                    if (Double.IsNaN(y[j]))
                        Trace.WriteLine("y nan k=" + j);
                }


                var newData = new measurement2D(t);
				newData.data.Append(x, y);
				data.Add(newData);
				i += 16 + length * 8 * 2;
			}




		}

		/// <summary>
		/// Turns the name into its reference form and goes back one day at a time from now to
		/// oldestDateToCheck. It reads each file without the cache and returns the Y of the last
		/// point not at midnight. Returns 0 when no day has such a point.
		/// </summary>
		public double GetLastReference1D(string device, string file, DateTime oldestDateToCheck) {

			file = Path.GetFileNameWithoutExtension(file) + ReferenceFileNameEnd + Path.GetExtension(file);

			for (var date = DateTime.Now; date >= oldestDateToCheck; date = date.AddDays(-1)) {

				var fileName = GetLogFileName(date, device, file);

				if (File.Exists(fileName)) {
					var refData = new XyDataSeries<DateTime, double>();
					long size;
					readFile1DServerDontCreateCache(fileName, 1, ref refData, out size);
					if (refData.Count != 0) {
						
						// Points at exactly midnight are ignored when picking the last reference.
						// If all points are midnight, the search goes on to the day before.
						var lastRefTime = refData.XValues.Where(x => x.TimeOfDay != TimeSpan.FromMilliseconds(0)).LastOrDefault();
						var indexOfLastRefTime = refData.XValues.IndexOf(lastRefTime);
						if (indexOfLastRefTime != -1)
							return refData.YValues[indexOfLastRefTime];
					}
				}
			}

			return 0;



		}
		

		[Obsolete("Method has been moved to assembly SylosLogs.CombinedLogger, class ReferenceReplicator", true)]
		public double ReplicateLastReference1DAsNow(string device, string file, DateTime oldestDateToCheck) => throw new NotSupportedException("Method moved to another assembly");
		

		/// <summary>
		/// Like getLastReference2D, but first changes the file name into its __Reference form.
		/// </summary>
		public measurement2D getLastReference2DAutoFileName(string device, string file, DateTime oldestDateToCheck) {
			file = Path.GetFileNameWithoutExtension(file) + ReferenceFileNameEnd + Path.GetExtension(file);
			return getLastReference2D(device, file, oldestDateToCheck);
		}

		/// <summary>
		/// Goes back day by day from now and returns the last 2D measurement not stamped exactly at
		/// midnight. Returns null when none is found in the range.
		/// </summary>
		public measurement2D getLastReference2D(string device, string file, DateTime oldestDateToCheck) {

			measurement2D refData = null;
			for (var date = DateTime.Now; date >= oldestDateToCheck; date = date.AddDays(-1)) {

				var fileName = GetLogFileName(date, device, file);

				if (File.Exists(fileName)) {
					List<measurement2D> refDatas = new List<measurement2D>();
					long size;
					readFile2DServerDontCreateCache(fileName,ref refDatas,out size);
					if (refDatas.Count != 0) {
						measurement2D l = refDatas.Where(x => x.time.TimeOfDay != TimeSpan.FromMilliseconds(0)).LastOrDefault();
						if (l != null) {
							refData = l;
							break;
						}
					}
				}
			}
			return refData;

		}

		/// <summary>
		/// Fills in the path pattern with a zero-padded year, month and day; e.g. DIAG1 and
		/// Energy.txt give root/DIAG1/yyyy-MM/dd/Energy.txt.
		/// </summary>
		public string GetLogFileName(DateTime time, string device, string file) {

			if (FilePathFormat == null) return null;

			string year = time.Year.ToString("0000");
			string month = time.Month.ToString("00");
			string day = time.Day.ToString("00");

			return FilePathFormat.Replace("$year$", year).Replace("$month$",month).Replace("$day$",day).Replace("$device$",device).Replace("$file$",file);
		}

		/// <summary>
		/// Gives the day a log path refers to, taken from the yyyy-MM and dd folders after the root
		/// and device segments, matched without regard to case. Returns null for paths outside that
		/// layout, and that in turn switches off caching and the 404 list for them.
		/// </summary>
		public DateTime? getDateTimeFromFileName(string filename) {
            // The pattern takes "\" or "/" as separators, as paths built by FilePathFormat use "/",
            // and a 20xx year.
            var r= new Regex(fileRoot.Replace("\\",@"\\") + @"[\\/]([a-z0-9\s_\-.]+)[\\/](20[0-9]{2})-([0-9]{2})[\\/]([0-9]{2})[\\/]([a-z0-9\s_.]+)",
				RegexOptions.IgnoreCase);

			var m = r.Match(filename);
			if (m.Success) {
				int y = Int32.Parse(m.Groups[2].Value);
				int month = Int32.Parse(m.Groups[3].Value);
				int day = Int32.Parse(m.Groups[4].Value);

				return new DateTime(y, month, day);
				
			}
			
			
			return null;
		}

		/// <summary>
		/// Reads one file per day in the range (cache or server) into a single series named after
		/// the device and the file name without extension.
		/// </summary>
		public XyDataSeries<DateTime, double> LoadMeasurements(DateTime fromDay, DateTime toDay, string device, string file, double yMultiplier) {

			XyDataSeries<DateTime, double> result = new XyDataSeries<DateTime, double> { SeriesName = device+" "+Path.GetFileNameWithoutExtension(file) };

			for (DateTime t = fromDay.Date; t <= toDay.Date; t = t.AddDays(1)) {
				string fileName = GetLogFileName(t, device, file);
				readFile1D(fileName, yMultiplier, ref result);

			}

			return result;

		}

		/// <summary>
		/// Answers from the 404 list and cache set where it can, and only checks the server last.
		/// Paths without a date are reported as missing.
		/// </summary>
		public bool fileExists(DateTime date,  string device, string file) {
			var filename = GetLogFileName(date, device, file);
			if (files404.Contains(filename)) return false;
			var cachedFile = serverFileToCacheFile(filename);
			if (cachedFile == null) return false;
			if (cachedFiles.Contains(cachedFile)) return true;
			return File.Exists(filename);
		}

        /// <summary>
        /// The explicit interface members below forward to the public methods.
        /// </summary>
        string IMinimalReader.GetLogFileName(DateTime time, string device, string file) {
            return GetLogFileName(time, device, file);
        }

		/// <summary>
		/// Forwards to the offset reader; device and target are not used.
		/// </summary>
		void IMinimalReader.readFile1DWithByteOffset(string filename,string device, string target ,double yMultiplierMightBeIgnored, ref XyDataSeries<DateTime, double> data,long offset, out long newOffset) {
        
			readFile1DWithByteOffset(filename, yMultiplierMightBeIgnored,ref data, offset, out newOffset);
            
		}

		XyDataSeries<DateTime, double> IMinimalReader.LoadMeasurements(DateTime fromDay, DateTime toDay, string device, string file, double yMultiplierMightBeIgnored) {
			return LoadMeasurements(fromDay, toDay, device, file, yMultiplierMightBeIgnored);

		}
		List<string> IMinimalReader.GetDevices() {
			return getDevices();
		}
		/// <summary>
		/// Returns the 0D parameters over all months, reading the current month from disk instead
		/// of from its stored JSON.
		/// </summary>
		List<parameterDataView> IMinimalReader.GetDataTypes(string device) {
			return getDataTypes(device,0,false,false);
		}

		/// <summary>
		/// Devices are the top-level folders under the root whose names do not start with "." or
		/// "_"; the list is empty if the root cannot be reached.
		/// </summary>
		public List<string> getDevices() {
			if (!FileSystemHelpers.DirectoryExists(fileRoot)) return new List<string>();

			return Directory.GetDirectories(fileRoot, "*", SearchOption.TopDirectoryOnly).Select(x => Path.GetFileName(x)).Where(s => !s.StartsWith(".") && !s.StartsWith("_")).ToList();
		}

		public DateTime? GetMinimumLogsTime(string device) {
			return GetMinMaxLogsTime(device,false);
		}

		public DateTime? GetMaximumLogsTime(string device) {
			return GetMinMaxLogsTime(device, true);
		}
		/// <summary>
		/// Finds the first (max false) or last (max true) day with a log folder by sorting the
		/// yyyy-MM folders and returning the smallest or largest numeric day folder in the first
		/// month that has one. Returns now if the device folder is missing, and null if no folder
		/// parses.
		/// </summary>
		private DateTime? GetMinMaxLogsTime(string device, bool max) {
			// Three parent steps up from root/device/yyyy-MM/dd/aaa.txt give the device folder;
			// the file name only completes the pattern.
			string t = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(GetLogFileName(DateTime.Now, device, "aaa.txt"))));
			if (!Directory.Exists(t)) return DateTime.Now;
			var dirs = Directory.EnumerateDirectories(t, "*-*", SearchOption.TopDirectoryOnly);
			

			List<DateTime> yearsMonths = new List<DateTime>();
			foreach(var x in dirs) {
				DateTime tmp;
				if (DateTime.TryParseExact(Path.GetFileName(x), "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out tmp)) {
					yearsMonths.Add(tmp);
				}
			} 

			if (!yearsMonths.Any()) return null;
			yearsMonths = (max ? yearsMonths.OrderByDescending(d => d) : yearsMonths.OrderBy(d => d)).ToList();
			foreach (var x in yearsMonths) {
				var days = Directory.EnumerateDirectories(Path.Combine(t, x.ToString("yyyy-MM",CultureInfo.InvariantCulture)));
				List<int> daysList = new List<int>();
				foreach (var y in days) {
					int tmp;
					if (int.TryParse(Path.GetFileName(y), out tmp)) {
						daysList.Add(tmp);
					}
				}
				if (daysList.Any()) {
                    return new DateTime(x.Year, x.Month, max ? daysList.Max() : daysList.Min());
                }
			}

			return null;
	

		}

		/// <summary>
		/// Ignores level and returns the full series from LoadMeasurements.
		/// </summary>
		public XyDataSeries<DateTime, double> LoadMeasurementsMaybeSparse(DateTime fromDay, DateTime toDay, string device, string file, double yMultiplierMightBeIgnored, int level) {
			return LoadMeasurements(fromDay, toDay, device, file, yMultiplierMightBeIgnored);

		}
	}
}
