/*
 * Keeps a running program updated from a versions file. The file is looked up first at a local
 * path and then over HTTP, and a newer version is staged in an "update" folder beside the
 * executable, after which a separate updater executable is started to install it. The constructors
 * record the version file locations, act on hand-over arguments passed by a previous update, and
 * read any already staged update into isUpdateReady and nextVersion. Checks run on demand or on a
 * timer and go through the static DownloadUpdate, which gets a snapshot of settings from
 * CreateUpdateSettings so it never touches instance state. launchLocalUpdate then starts the
 * staged updater and leaves quitting to the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace autoUpdater
{
    /// <summary>
    /// Raises PropertyChanged from whichever thread changes a property, including the thread-pool
    /// tasks started by the update checks, so bound listeners may be notified off the UI thread.
    /// </summary>
    public class autoUpdaterAttached : INotifyPropertyChanged
    {
        private autoUpdaterCommon upd;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Version the program ran as before the update that launched it; it equals currentVersion
        /// unless an "updateFromOldVersion=" argument says otherwise.
        /// </summary>
        private Version _oldVersion;
        public Version oldVersion { get { return _oldVersion; } private set { if (_oldVersion == value) return; _oldVersion = value; OnPropertyChanged(); } }
        /// <summary>
        /// Re-read through autoUpdaterCommon.getFileVersion on every access, so it reflects the
        /// file on disk and is never cached.
        /// </summary>
        public Version currentVersion { get { return autoUpdaterCommon.getFileVersion(Process.GetCurrentProcess().MainModule.FileName); } }
        /// <summary>
        /// Version of the verified staged update, or currentVersion when none is staged; null until
        /// CheckLocalUpdateAndSetValues first runs.
        /// </summary>
        private Version _nextVersion;
        public Version nextVersion { get { return _nextVersion; } private set { if (_nextVersion == value) return; _nextVersion = value; OnPropertyChanged(); } }
        private string _versionsFileLocal;
        public string versionsFileLocal { get { return _versionsFileLocal; } private set { if (string.Equals(_versionsFileLocal, value)) return; _versionsFileLocal = value; OnPropertyChanged(); } }
        private string _versionsFileHttp;
        public string versionsFileHttp { get { return _versionsFileHttp; } private set { if (string.Equals(_versionsFileHttp, value)) return; _versionsFileHttp = value; OnPropertyChanged(); } }

        /// <summary>
        /// Raised with null event args from the background loop of startRegularUpdateChecks after a
        /// newer version has been staged.
        /// </summary>
        public event EventHandler updateReady;
        private bool _isUpdateReady;
        public bool isUpdateReady { get { return _isUpdateReady; } private set { if (_isUpdateReady == value) return; _isUpdateReady = value; OnPropertyChanged(); } }
        /// <summary>
        /// Arguments the program was started with; launchUpdate forwards them to the updater, and
        /// the first constructor scans them for hand-over keys.
        /// </summary>
        private List<string> _CommandLineArguments = new List<string>();
        private List<string> CommandLineArguments { get { return _CommandLineArguments; } set { if (Equals(CommandLineArguments, value)) return; _CommandLineArguments = value; OnPropertyChanged(); } }

        public string updateDir
        {
            get
            {
                // All staging paths hang off an "update" folder next to the running executable, so
                // every instance of the same program shares one staging area.
                return Path.Combine(Path.GetDirectoryName(callerExecutable), "update");
            }
        }
        private string updateDirForFiles
        {
            get
            {
                return Path.Combine(updateDir, "files");
            }
        }
        private string autoUpdaterExecutableLocal
        {
            get
            {
                return Path.Combine(updateDir, "autoUp_dater.exe");
            }
        }
        private string autoUpdaterXML
        {
            get
            {
                return Path.Combine(updateDir, "update.xml");
            }
        }
        public string callerExecutable
        {
            get
            {
                var proc = Process.GetCurrentProcess();
                return proc.MainModule.FileName;
            }
        }

        /// <summary>
        /// Sets the process-wide TLS 1.2 default before any HTTP lookup, then reads hand-over
        /// arguments and the staged update state; deleteOldUpdateFiles runs before the staged state
        /// is read.
        /// </summary>
        public autoUpdaterAttached(string versionsFileLocal, string versionsFileHttp, string[] commandLineArgs)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            upd = new autoUpdaterCommon();

            if (commandLineArgs != null)
            {
                CommandLineArguments = commandLineArgs.ToList();
            }

            this.versionsFileLocal = versionsFileLocal;
            this.versionsFileHttp = versionsFileHttp;
            oldVersion = currentVersion;
            deleteOldUpdateFiles(CommandLineArguments.ToArray());
            var t = from x in CommandLineArguments where x.StartsWith("updateFromOldVersion=") select x;
            if (t.Count() > 0)
            {
                try
                {
                    oldVersion = new Version(t.First().Substring("updateFromOldVersion=".Length));
                }
                catch { }
            }
            CheckLocalUpdateAndSetValues();
        }

        /// <summary>
        /// Reads update.xml and copies its result into the two bindable properties; it is called
        /// after every download so nextVersion tracks what is staged.
        /// </summary>
        private void CheckLocalUpdateAndSetValues()
        {
            var local = checkLocalUpdate(autoUpdaterXML, currentVersion);
            isUpdateReady = local.Item1;
            nextVersion = local.Item2;
        }

        /// <summary>
        /// Only forwards arguments and reads the staged state; versionsFileLocal, versionsFileHttp
        /// and oldVersion stay unset and no "deleteAutoUpdaterFile=" argument is acted on.
        /// </summary>
        public autoUpdaterAttached(string[] commandLineArgs)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            upd = new autoUpdaterCommon();

            if (commandLineArgs != null)
            {
                CommandLineArguments = commandLineArgs.ToList();
            }

            CheckLocalUpdateAndSetValues();
        }

        /// <summary>
        /// Removes the path given by the first "deleteAutoUpdaterFile=" argument, recursively if it
        /// is a directory and as a file otherwise; any failure is swallowed so startup continues.
        /// </summary>
        private void deleteOldUpdateFiles(string[] commandLineArgs)
        {
            var delete = from x in commandLineArgs where x.StartsWith("deleteAutoUpdaterFile=") select x;
            if (delete.Count() > 0)
            {
                try
                {
                    var path = delete.First().Substring("deleteAutoUpdaterFile=".Length);
                    bool dir = Directory.Exists(path);
                    if (dir)
                    {
                        Directory.Delete(path, true);
                    }
                    if (!dir)
                    {
                        File.Delete(path);
                    }

                }
                catch { }
            }
        }

        /// <summary>
        /// Snapshot of everything DownloadUpdate needs, built from instance state by
        /// CreateUpdateSettings; the derived paths mirror the instance properties of the same
        /// names.
        /// </summary>
        public class UpdateSettings
        {
            public string updateDir { get; set; }
            public string updateDirForFiles => Path.Combine(updateDir, "files");
            public string autoUpdaterXML => Path.Combine(updateDir, "update.xml");
            public string autoUpdaterExecutableLocal => Path.Combine(updateDir, "autoUp_dater.exe");
            public Version CurrentVersion { get; set; } = new Version();
            /// <summary>
            /// Upper bound for downloads: a remote version equal to or older than this is not
            /// fetched again; the default 0.0 lets any version through.
            /// </summary>
            public Version DontDownloadThisOrOlder { get; set; } = new Version();
            public string versionsFileLocal { get; set; }
            public string versionsFileHttp { get; set; }
        }

        /// <summary>
        /// Returns false and starts nothing unless intervalInMinutes is strictly above one;
        /// otherwise it returns true right away while a pool task waits startAfterMinutes (0.25
        /// gives 15000 ms) and then checks once per interval.
        /// </summary>
        public bool startRegularUpdateChecks(double intervalInMinutes, CancellationToken cancelToken, double startAfterMinutes = 0.25)
        {
            if (intervalInMinutes > 1) // only do regular checks if intervalInMinutes is set longer than one Minute
            {
                Task.Run(async () =>
                {
                    // A cancelled Delay throws TaskCanceledException outside the inner try, which
                    // ends the loop task; minute values beyond int.MaxValue milliseconds, about
                    // 35791 minutes, do not fit the int cast.
                    await Task.Delay((int)(startAfterMinutes * 60 * 1000), cancelToken);
                    while (!cancelToken.IsCancellationRequested)
                    {
                        // A pass is skipped when startDownloadUpdate or an earlier pass is still
                        // busy, and the loop simply waits for the next interval.
                        if (!isWorkingNow)
                        {
                            isWorkingNow = true;
                            try
                            {
                                var res = DownloadUpdate(CreateUpdateSettings(), cancelToken);
                                LastCheckForUpdateSuccessfull = res.checkSuccessful;
                                // Re-reading the staged state here keeps nextVersion current, so
                                // the next pass passes it as DontDownloadThisOrOlder and does not
                                // fetch the same version again.
                                CheckLocalUpdateAndSetValues();
                                if (res.isNewerVersionAvailable)
                                {
                                    updateReady?.Invoke(this, null);
                                    isUpdateReady = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine("update check failed: " + ex);
                            }
                            finally
                            {
                                isWorkingNow = false;
                            }
                        }
                        await Task.Delay((int)(intervalInMinutes * 60 * 1000), cancelToken);
                    }
                }, cancelToken);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// starts a download update task, the result can be checked afterwards with isUpdateReady
        /// </summary>
        /// <param name="cancelToken"></param>
        public void startDownloadUpdate(CancellationToken cancelToken)
        {
            // When a check is already running the call does nothing, and the caller sees no result
            // beyond isUpdateReady staying as it is.
            if (!isWorkingNow)
            {
                isWorkingNow = true;
                Task.Factory.StartNew(() =>
                {
                    DownloadUpdate(CreateUpdateSettings(), cancelToken);
                    CheckLocalUpdateAndSetValues();
                }, cancelToken).ContinueWith(task =>
                {
                    if (task.IsFaulted)
                    {
                        Trace.WriteLine("update download failed: " + task.Exception);
                    }
                    isWorkingNow = false;
                });
            }

        }

        /// <summary>
        /// DontDownloadThisOrOlder is taken from nextVersion, for example 1.3 when update.xml
        /// already stages 1.3 over a running 1.2, so an equal remote version is skipped.
        /// </summary>
        private UpdateSettings CreateUpdateSettings()
        {
            return new UpdateSettings
            {
                CurrentVersion = currentVersion,
                DontDownloadThisOrOlder = nextVersion,
                updateDir = updateDir,
                versionsFileLocal = versionsFileLocal,
                versionsFileHttp = versionsFileHttp
            };
        }

        /// <summary>
        /// Returns checkSuccessful false only when both versions files fail to answer; every
        /// staging failure after a good check is reported as checkSuccessful true with
        /// isNewerVersionAvailable false and NewVersion 0.0.
        /// </summary>
        public static tryCheckForUpdateResult DownloadUpdate(UpdateSettings target, CancellationToken cancelToken)
        {
            var res = new tryCheckForUpdateResult();
            bool is_new_version = false;
            bool copy_not_failed = true;

            // Remembers which versions file answered so getUpdateInfo reads the same source that
            // reported the new version.
            var usedVersionsFile = target.versionsFileLocal;
            bool ok = autoUpdaterCommon.tryCheckIfNewVersionExists(target.versionsFileLocal, target.CurrentVersion, out is_new_version);

            if (!ok)
            {
                // local update server failed try http version
                ok = autoUpdaterCommon.tryCheckIfNewVersionExists(target.versionsFileHttp, target.CurrentVersion, out is_new_version);
                System.Diagnostics.Trace.WriteLineIf(!ok, "update check failed");
                usedVersionsFile = target.versionsFileHttp;
            }
            if (ok && is_new_version)
            {
                if (!cancelToken.IsCancellationRequested)
                {
                    autoUpdaterCommon.VersionInfo newVersion;

                    // getUpdateInfo reports success with 0; any other code is treated as nothing
                    // to install.
                    if (autoUpdaterCommon.getUpdateInfo(target.CurrentVersion, usedVersionsFile, out newVersion) != 0)
                    {
                        res.checkSuccessful = true;
                        res.isNewerVersionAvailable = false;
                        res.NewVersion = new Version();
                        return res;
                    }
                    // Compares against the already staged or current version; with
                    // DontDownloadThisOrOlder 1.3 a remote 1.3 stops here while a remote 1.4 goes
                    // on to download.
                    if (newVersion.version <= target.DontDownloadThisOrOlder)
                    {
                        // newest is null or already downloaded
                        res.checkSuccessful = true;
                        res.isNewerVersionAvailable = false;
                        res.NewVersion = newVersion.version;
                        return res;
                    }
                    // Builds the entry written to update.xml: destinations, hashes and delete
                    // lists are copied as given, while sources, executable and updater are
                    // redirected into the local staging folder for the updater to read.
                    var newestv = new autoUpdaterCommon.VersionInfo();
                    newestv.filesToCopyDestination.AddRange(newVersion.filesToCopyDestination);
                    Trace.WriteLine("hashes are:");
                    foreach (var hash in newVersion.copyFilesHashes) { Trace.WriteLine(hash); }
                    newestv.copyFilesHashes.AddRange(newVersion.copyFilesHashes);
                    newestv.filesToDelete.AddRange(newVersion.filesToDelete);
                    newestv.filesToCopySource.AddRange(newVersion.filesToCopyDestination.Select(x => Path.Combine(target.updateDirForFiles, x)).ToList());
                    newestv.executable = Path.Combine(target.updateDirForFiles, Path.GetFileName(newVersion.executable));
                    newestv.version = newVersion.version;
                    newestv.configRuntimeInfo = newVersion.configRuntimeInfo;
                    newestv.configRuntimeInfoUri = newVersion.configRuntimeInfoUri;
                    newestv.updater = target.autoUpdaterExecutableLocal;

                    // Any earlier staging, complete or partial, is wiped first so files from
                    // different versions never mix.
                    if (Directory.Exists(target.updateDir))
                    {
                        Directory.Delete(target.updateDir, true);
                    }
                    Directory.CreateDirectory(target.updateDirForFiles);

                    int i;
                    // Relies on filesToCopySource and filesToCopyDestination having the same
                    // length and order, since index i pairs them.
                    for (i = 0; !cancelToken.IsCancellationRequested && i < newVersion.filesToCopyDestination.Count; i++)
                    {
                        var source = new List<string>();
                        var destination = new List<string>();
                        source.Add(newVersion.filesToCopySource[i]);
                        var destinationPath = Path.Combine(target.updateDirForFiles, newVersion.filesToCopyDestination[i]);
                        destination.Add(destinationPath);

                        // The destination is resolved against updateDirForFiles and copying
                        // happens only if it stays inside that folder; a relative destination such
                        // as "..\x.dll" makes the step fail.
                        ok = isInsideFolder(target.updateDirForFiles, destinationPath)
                            && autoUpdaterCommon.copyFiles(source, destination, target.updateDir);
                        if (!ok)
                        {
                            Trace.WriteLine("copyFile failed: source: " + newVersion.filesToCopySource[i] + "\t destination: " + newVersion.filesToCopyDestination[i]);
                            copy_not_failed = false;
                            break;
                        }

                    }

                    // A failed copy removes the whole staging folder, so no half-filled update is
                    // left for checkLocalUpdate to find.
                    if (!copy_not_failed)
                    {
                        // clean up update directory
                        if (Directory.Exists(target.updateDir))
                        {
                            Directory.Delete(target.updateDir, true);
                        }
                        res.checkSuccessful = true;
                        res.isNewerVersionAvailable = false;
                        res.NewVersion = new Version();
                        return res;
                    }

                    // A cancel during the copy loop leaves it without marking failure and ends up
                    // in the cancelled branch below, with the copied files left in place until the
                    // next run wipes the folder.
                    if (!cancelToken.IsCancellationRequested)
                    {
                        var vals = new List<autoUpdaterCommon.VersionInfo>();
                        vals.Add(newestv);

                        ok = downloadUpdater(newVersion.updater, target);
                        if (!ok)
                        {
                            copy_not_failed = false;
                        }

                        if (!copy_not_failed)
                        {
                            // clean up update directory
                            if (Directory.Exists(target.updateDir))
                            {
                                Directory.Delete(target.updateDir, true);
                            }
                            res.checkSuccessful = true;
                            res.isNewerVersionAvailable = false;
                            res.NewVersion = new Version();
                            return res;
                        }

                        ok = downloadExecutable(newVersion.executable, newestv.executable);
                        if (!ok)
                        {
                            copy_not_failed = false;
                        }
                        // When a URI is given, the downloaded text replaces the configRuntimeInfo
                        // from the versions file; a failed download discards the whole staging.
                        if (!string.IsNullOrWhiteSpace(newVersion.configRuntimeInfoUri))
                        {
                            using (var wb = new WebDownload())
                            {
                                try
                                {
                                    Trace.WriteLine("using external config runtime info from " + newVersion.configRuntimeInfoUri);
                                    newestv.configRuntimeInfo = Encoding.UTF8.GetString(wb.DownloadData(newVersion.configRuntimeInfoUri));
                                }
                                catch (Exception)
                                {
                                    // something went wrong while downlaoding configRuntimeInfo from the external uri
                                    copy_not_failed = false;
                                }
                            }
                        }
                        if (!copy_not_failed)
                        {
                            // clean up update directory
                            if (Directory.Exists(target.updateDir))
                            {
                                Directory.Delete(target.updateDir, true);
                            }
                            res.checkSuccessful = true;
                            res.isNewerVersionAvailable = false;
                            res.NewVersion = new Version();
                            return res;
                        }

                        // update.xml is written last, so it only exists once every file, the
                        // updater and the executable are in place.
                        autoUpdaterCommon.writeVersions(target.autoUpdaterXML, vals);

                        // Reads back the file just written and checks its hashes; only a verified
                        // staging is reported as a newer version available.
                        var local = checkLocalUpdate(target.autoUpdaterXML, target.CurrentVersion);
                        if (local.Item1)
                        {
                            res.checkSuccessful = true;
                            res.isNewerVersionAvailable = true;
                            res.NewVersion = local.Item2;
                            return res;
                        }
                        else
                        {
                            // clean up update directory
                            if (Directory.Exists(target.updateDir))
                            {
                                Directory.Delete(target.updateDir, true);
                            }
                            res.checkSuccessful = true;
                            res.isNewerVersionAvailable = false;
                            res.NewVersion = new Version();
                            return res;
                        }
                    }
                    else // dl canceled
                    {
                        // Cancelled after the copy loop; ok holds the result of the last copy, not
                        // of the version check.
                        res.checkSuccessful = ok;
                        res.isNewerVersionAvailable = false;
                        res.NewVersion = new Version();
                        return res;
                    }
                }
                else // dl canceled
                {
                    res.checkSuccessful = ok;
                    res.isNewerVersionAvailable = is_new_version;
                    res.NewVersion = new Version();
                    return res;
                }
            }
            else // up to date or check failed and dl canceled
            {
                res.checkSuccessful = ok;
                res.isNewerVersionAvailable = is_new_version;
                res.NewVersion = new Version();
                return res;
            }
        }

        /// <summary>
        /// launches downloaded update, after launch the action callerExitAction is called !!!! the handler has to quit the program, the function refuses to
        /// kill the program because of possible unfinished data operation !!
        /// </summary>
        /// <param name="callerExitAction">!!!! the handler has to quit the program, the function refuses to kill the program because of possible unfinished data operation !!</param>
        public void launchLocalUpdate(Action callerExitAction = null)
        {
            CheckLocalUpdateAndSetValues();
            if (isUpdateReady)
            {
                Trace.WriteLine("launching update");
                launchUpdate();
                if (callerExitAction != null)
                {
                    Trace.WriteLine("calling callerExitActionNow!");
                    // The exit action is queued on the WPF dispatcher instead of being called
                    // directly, so it runs later on the UI thread; this needs a running WPF
                    // Application.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        callerExitAction();
                    }));
                }
            }
        }

        /// <summary>
        /// Returns true with the staged version only when update.xml exists, getUpdateInfo returns
        /// 0 and checkHashesForUpdateFile passes; every other outcome, exceptions included, returns
        /// false with currentVersion.
        /// </summary>
        private static Tuple<bool, Version> checkLocalUpdate(string autoUpdaterXML, Version currentVersion)
        {
            try
            {
                if (File.Exists(autoUpdaterXML))
                {
                    autoUpdaterCommon.VersionInfo localv;
                    if (autoUpdaterCommon.getUpdateInfo(currentVersion, autoUpdaterXML, out localv) == 0)
                    {
                        var is_local_update_okay = autoUpdaterCommon.checkHashesForUpdateFile(autoUpdaterXML, true);
                        return Tuple.Create(is_local_update_okay, is_local_update_okay ? localv.version : currentVersion);
                    }
                    return Tuple.Create(false, currentVersion);
                }
                else
                {
                    return Tuple.Create(false, currentVersion);
                }
            }
            catch
            {
                return Tuple.Create(false, currentVersion);
            }
        }

        [Obsolete]
        private bool __checkLocalUpdate()
        {
            try
            {
                if (File.Exists(autoUpdaterXML))
                {
                    autoUpdaterCommon.VersionInfo localv;
                    if (autoUpdaterCommon.getUpdateInfo(callerExecutable, autoUpdaterXML, out localv) == 0)
                    {
                        var is_local_update_okay = autoUpdaterCommon.checkHashesForUpdateFile(autoUpdaterXML, true);
                        if (is_local_update_okay)
                        {
                            nextVersion = localv.version;
                            return true;
                        }
                        nextVersion = currentVersion;
                    }
                    nextVersion = currentVersion;
                    return false;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                nextVersion = currentVersion;
                return false;
            }
        }

        /// <summary>
        /// Busy flag shared by the timer loop, startDownloadUpdate and tryCheckForUpdate, so only
        /// one of them downloads at a time.
        /// </summary>
        private bool isWorkingNow;
        private bool _LastCheckForUpdateSuccessfull;
        public bool LastCheckForUpdateSuccessfull { get { return _LastCheckForUpdateSuccessfull; } private set { if (_LastCheckForUpdateSuccessfull == value) return; _LastCheckForUpdateSuccessfull = value; OnPropertyChanged(); } }

        /// <summary>
        /// determines if a new version is available and returns the result
        /// </summary>
        /// <returns></returns>
        public tryCheckForUpdateResult tryCheckForUpdate()
        {
            var result = new tryCheckForUpdateResult();
            if (!isWorkingNow)
            {
                bool is_new_version = false;

                bool ok = autoUpdaterCommon.tryCheckIfNewVersionExists(versionsFileLocal, currentVersion, out is_new_version);
                if (!ok)
                {
                    // Falls back to the HTTP versions file only when the local one could not be
                    // checked, which is the same order DownloadUpdate uses.
                    ok = autoUpdaterCommon.tryCheckIfNewVersionExists(versionsFileHttp, currentVersion, out is_new_version);
                }

                result.checkSuccessful = ok;
                result.isNewerVersionAvailable = is_new_version;
                isWorkingNow = false;
                return result;
            }
            return result;
        }

        /// <summary>
        /// Filled by DownloadUpdate and tryCheckForUpdate; NewVersion holds 0.0 when nothing was
        /// staged and stays null from tryCheckForUpdate.
        /// </summary>
        public class tryCheckForUpdateResult
        {
            public bool checkSuccessful;
            public bool isNewerVersionAvailable;
            public Version NewVersion;
        }

        /// <summary>
        /// Resolves both paths and compares them without regard to case against baseDir plus one
        /// trailing separator. For example, with baseDir "C:\a\files", "C:\a\files\x.dll" passes,
        /// while "C:\a\filesX\y" and "C:\a\files\..\y" do not; a path that cannot be resolved
        /// returns false.
        /// </summary>
        private static bool isInsideFolder(string baseDir, string path)
        {
            try
            {
                var root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the updater executable to autoUp_dater.exe in the staging folder; a false result
        /// or an exception from copyFiles both count as failure.
        /// </summary>
        private static bool downloadUpdater(string sourcePath, UpdateSettings target)
        {
            try
            {
                var sourcePathL = new List<string>();
                var destinationL = new List<string>();
                sourcePathL.Add(sourcePath);
                destinationL.Add(target.autoUpdaterExecutableLocal);

                if (!autoUpdaterCommon.copyFiles(sourcePathL, destinationL, Path.GetDirectoryName(target.autoUpdaterExecutableLocal)))
                {
                    return false;
                }

            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike the static overload, it ignores the result of copyFiles and also writes
        /// launchMeToUpdate.bat, which holds the same updater command line launchUpdate builds but
        /// without the forwarded arguments.
        /// </summary>
        private bool downloadUpdater(string sourcePath)
        {
            try
            {
                var sourcePathL = new List<string>();
                var destinationL = new List<string>();
                sourcePathL.Add(sourcePath);
                destinationL.Add(autoUpdaterExecutableLocal);
                autoUpdaterCommon.copyFiles(sourcePathL, destinationL, Path.GetDirectoryName(autoUpdaterExecutableLocal));

                var launch = string.Format("\"{0}\" \"{1}\" \"{2}\"", autoUpdaterExecutableLocal, callerExecutable, autoUpdaterXML);
                using (StreamWriter writer = new StreamWriter(Path.Combine(updateDir, "launchMeToUpdate.bat")))
                {
                    writer.WriteLine(launch);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the new main executable into the staging files folder; both a false result and an
        /// exception are traced and reported as false.
        /// </summary>
        private static bool downloadExecutable(string source, string destination)
        {
            try
            {
                var fromPaths = new List<string>();
                var destinationPaths = new List<string>();
                fromPaths.Add(source);
                destinationPaths.Add(destination);
                if (!autoUpdaterCommon.copyFiles(fromPaths, destinationPaths, Path.GetDirectoryName(destination)))
                {
                    Trace.WriteLine("download exe failed!");
                    return false;
                }
            }

            catch
            {
                Trace.WriteLine("download exe failed!");
                return false;
            }
            return true;
        }

        private bool launchUpdate()
        {
            string arguments = "";

            arguments += string.Format("\"{0}\" \"{1}\"", callerExecutable, autoUpdaterXML);
            if (CommandLineArguments != null && CommandLineArguments.Count > 0)
            {
                arguments += " " + string.Join(" ", CommandLineArguments.Select(x => "\"" + x + "\""));
            }
            Trace.WriteLine(arguments);

            Process p = new Process();
            p.StartInfo = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Normal,
                FileName = autoUpdaterExecutableLocal,
                Arguments = arguments
            };

            // A start failure is reported only through the false return value; nothing is traced
            // or rethrown.
            try
            {
                p.Start();
            }
            catch (Exception) // none interested can fix this exception
            {
                return false;
            }

            return true;
        }
    }
}
