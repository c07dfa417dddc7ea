/*
 * Reads and writes an XML list of VersionInfo entries, local or served over http(s), and turns
 * that list into update decisions. readVersions feeds getLastVersion and getUpdateInfo, which
 * merges every version newer than the running one into a single VersionInfo and then checks
 * through FileCopyMaybeHttp that its sources and updater exist. tryCheckIfNewVersionExists wraps
 * this into a yes or no answer, and checkHashesForUpdateFile compares the stored SHA-256 values
 * with local files. copyFiles, deleteFiles and waitTillCallerExits carry out an update. The outer
 * class's methods are static and share no state beyond the process-wide TLS setting.
 */
using System;
using System.Net;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using Microsoft.VisualBasic.FileIO;
using System.Security.Cryptography;
using System.Linq;
using System.Threading;
using System.Diagnostics;

namespace autoUpdater
{
    /// <summary>
    /// A collection of utility functions for an auto updater.
    /// Static methods can be used to compare versions, and update files.
    /// Note, there also exists the class VersionInfo
    /// where each object represents a version.
    /// </summary>
    public class autoUpdaterCommon
    {

        /// <summary>
        /// Class that provides version info and
        /// file update information for each version
        /// stored in the update xml file.
        /// </summary>
        [Serializable]
        public class VersionInfo
        {
            /// <summary>
            /// XmlSrializer cannot serialize a class
            /// Version because no parameterless constructor was found
            /// For this reason, we use a string representation of a version
            /// for serialization.
            /// </summary>
            [XmlIgnore]
            public Version version { get; set; }
            public string versionSerialized
            {
                set
                {
                    version = new Version(value);
                }
                get
                {
                    return version.ToString();
                }
            }

            public string executable;
            public string updater;
            /// <summary>
            /// Ordered as the executable's hash, the updater's hash, then one hash per
            /// filesToCopySource entry, which getUpdateInfo and checkHashesForUpdateFile both
            /// depend on. For example, three files to copy need five lowercase hex strings.
            /// </summary>
            public List<string> copyFilesHashes;
            /// <summary>
            /// filesToCopySource and filesToCopyDestination are parallel lists, and the source at
            /// index i is copied to the destination at the same index.
            /// </summary>
            public List<string> filesToCopySource;
            public List<string> filesToCopyDestination;
            public List<string> filesToDelete;

            public string configRuntimeInfo;
            public string configRuntimeInfoUri;

            /// <summary>
            /// The lists start empty so getUpdateInfo can add to them without null checks.
            /// </summary>
            public VersionInfo()
            {
                filesToDelete = new List<string>();
                filesToCopySource = new List<string>();
                filesToCopyDestination = new List<string>();
                copyFilesHashes = new List<string>();
            }
        }

        /// <summary>
        /// Sets TLS 1.2 process-wide before any static member runs, because readVersions creates
        /// its WebRequest directly rather than through WebDownload.
        /// </summary>
        static autoUpdaterCommon()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public autoUpdaterCommon()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Reads version information from the given xml file (local or web).
        /// The result is ordered by version.
        /// Throws a FormatException if the file contains no versions.
        /// </summary>
        public static List<VersionInfo> readVersions(string fileName)
        {
            List<VersionInfo> versions = new List<VersionInfo>();
            XmlSerializer deserializer = new XmlSerializer(typeof(List<VersionInfo>));
            FileCopyMaybeHttp fileCopier = new FileCopyMaybeHttp();
            if (fileCopier.isWebFile(fileName))
            {
                // The web branch uses a plain WebRequest with a 15 second timeout. Network and
                // HTTP errors propagate to the caller as exceptions.
                WebRequest wr = WebRequest.Create(fileName);
                wr.Timeout = 15000;
                using (WebResponse wresponse = wr.GetResponse())
                using (Stream responseStream = wresponse.GetResponseStream())
                {
                    versions = (List<VersionInfo>)deserializer.Deserialize(responseStream);
                    
                    // A well-formed document with an empty list throws. Malformed XML already
                    // makes Deserialize throw an InvalidOperationException.
                    if (versions.Count == 0)
                    {
                        throw new FormatException("file is not empty yet contains no data");
                    }
                }

            }
            else
            {
                // A missing local file makes StreamReader throw FileNotFoundException, which is
                // left to the caller.
                using (StreamReader reader = new StreamReader(fileName))
                {
                    versions = (List<VersionInfo>)deserializer.Deserialize(reader);

                    if (versions.Count == 0)
                    {
                        throw new FormatException("file is not empty yet contains no data");
                    }
                }
            }
            // Sorts ascending by Version, so Last() is the newest entry. Equal versions keep their
            // file order because OrderBy is stable.
            return versions.OrderBy(x => x.version).ToList();
        }

        /// <summary>
        /// Reads the xml file containing the update information.
        /// Returns the most current version, described by the updateInfo file.
        /// If no version exists, null is returned.
        /// Note: readVersions(fileName) throws an exception
        /// if the file exists but is not readable as serialized xml.
        /// Therefore, it is considered, that an existing file should be readable.
        /// </summary>
        /// <param name="updatesFileFileName"></param>
        /// <returns></returns>
        public static Version getLastVersion(string updatesFileFileName)
        {
            List<VersionInfo> versions = readVersions(updatesFileFileName);

            if (versions.Count == 0)
            {
                return null;
            }

            // After the ascending sort, the last entry carries the highest version in the file.
            return versions.Last().version;
        }

        /// <summary>
        /// Write the version info stored in the versions object to the file specified.
        /// </summary>
        public static void writeVersions(string fileName, List<VersionInfo> versions)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(List<VersionInfo>));
            // The false argument truncates an existing file instead of appending to it. The list
            // is written in the order given, and readVersions sorts it again on reading.
            using (StreamWriter writer = new StreamWriter(fileName, false))
            {
                serializer.Serialize(writer, versions);
            }
        }

        /// <summary>
        /// Reads the updateInfo file and searches for any update steps, beyond the myVersion version.
        /// Returns:
        ///                                                         outInfo               Return Value
        /// If  myVersion >= last_version in updatefile/web         no info returned      1
        /// myVersion &lt; some versions in updatefile/web             combined update info  0
        /// callerExe not found                                     no info returned      -2
        /// some files to copy or the updater not found, or the update info is inconsistent  -4
        /// If the file contains more than one update, they are combined by the logic of
        /// this function. Note, that this function does not check that destination pathes,
        /// that appear multiple times in the updateInfo file are identical.
        /// Care has to be taken when adding updates only partially.
        /// If they are added partially, this function might return a invalid update information object.
        /// </summary>
        public static int getUpdateInfo(Version myVersion, string xmlFileName, out VersionInfo updateParams)
        {
            // Hash lists carry two leading entries, so the hash of the file at copy index i sits
            // at i + 2.
            int copyFilesHashesOffset = 2; // Files that are hashed first: the exe (file path 0) and the updater (file path 1).
            updateParams = new VersionInfo();
            // readVersions runs once here, but the Where filter is deferred. Count(), the foreach
            // and each Last() call re-enumerate the sorted list, so versions are visited oldest
            // first.
            var newerVersions = readVersions(xmlFileName).Where(x => x.version > myVersion);
            // Returns 1 when nothing is newer, including when myVersion equals the newest version
            // in the file.
            if (newerVersions.Count() == 0)
            {
                return 1;
            }
            else
            {
                bool fileNotFound = false;
                foreach (var versionInfo in newerVersions)
                {
                    try
                    {
                        // Deletions from all newer versions accumulate, and duplicates are kept.
                        updateParams.filesToDelete.AddRange(versionInfo.filesToDelete);

                        // Later versions win per destination. For example, if 1.1 copies a.dll and
                        // b.dll and 1.2 copies a.dll, the result holds a.dll with the source and
                        // hash from 1.2 and b.dll from 1.1.
                        for (int i = 0; i < versionInfo.filesToCopyDestination.Count; i++)
                        {
                            // look if destination file exists already in collection of earlier versions:
                            int newFileIndex = updateParams.filesToCopyDestination.IndexOf(versionInfo.filesToCopyDestination[i]);
                            // Update all information that constitutes file update (destination, source and hash).
                            if (newFileIndex == -1)
                            {
                                // new destination was not found, so add new destination
                                updateParams.filesToCopyDestination.Add(versionInfo.filesToCopyDestination[i]);
                                // A destination list longer than its source list, or a hash list
                                // shorter than the copy count plus 2, throws here. The catch below
                                // turns that into -4.
                                updateParams.filesToCopySource.Add(versionInfo.filesToCopySource[i]);
                                // add hash only if hash codes were available at all:
                                if (versionInfo.copyFilesHashes.Count != 0)
                                {
                                    // For the first copied file (i = 0) this reads
                                    // copyFilesHashes[2], the first hash after the executable and
                                    // updater entries.
                                    updateParams.copyFilesHashes.Add(versionInfo.copyFilesHashes[i + copyFilesHashesOffset]);
                                }
                            }
                            else
                            {
                                // destination already exists.
                                // thus fetch the index and
                                // overwrite the existing information with
                                // information from new destination:
                                updateParams.filesToCopySource[newFileIndex] = versionInfo.filesToCopySource[i];
                                // add hash only if hash codes were available at all:
                                if (versionInfo.copyFilesHashes.Count != 0)
                                {
                                    // Replacing the hash at the same index keeps hashes aligned
                                    // with filesToCopyDestination.
                                    updateParams.copyFilesHashes[newFileIndex] = versionInfo.copyFilesHashes[i + copyFilesHashesOffset];
                                }
                            }
                        }

                        // Complete update params in this step (only, if this is the last step).
                        // This ensures that eventually the most recent update information is
                        // available, standing for the actual version we have now.
                        if (versionInfo == newerVersions.Last())
                        {
                            // The executable, version, updater and config values come only from
                            // the newest version, overwriting nothing accumulated earlier.
                            updateParams.executable = versionInfo.executable;
                            updateParams.version = versionInfo.version;
                            updateParams.updater = versionInfo.updater;

                            updateParams.configRuntimeInfo = versionInfo.configRuntimeInfo;
                            updateParams.configRuntimeInfoUri = versionInfo.configRuntimeInfoUri;

                            if (versionInfo.copyFilesHashes.Count != 0)
                            {
                                // The newest version's executable and updater hashes go to the
                                // front only after all file hashes were merged. This restores the
                                // layout [exe, updater, files...] expected by the hash checks.
                                updateParams.copyFilesHashes.InsertRange(0, versionInfo.copyFilesHashes.Take(copyFilesHashesOffset));
                            }
                        }
                    }
                    catch
                    {
                        // Any exception while merging, such as mismatched list lengths, yields -4.
                        return -4;
                    }
                }

                // ensure file existance of all files, return error codes else.
                fileNotFound = false;
                FileCopyMaybeHttp fileCopier = new FileCopyMaybeHttp();
                // Each merged source is checked through FileCopyMaybeHttp, with a HEAD request for
                // web paths and a one-second check for local ones. The loop keeps going after a
                // miss, so every source is probed.
                foreach (string copyFile in updateParams.filesToCopySource)
                    if (!fileCopier.fileExists(copyFile))
                    {
                        fileNotFound = true;
                    }
                // The updater must exist as well. The executable path is not checked here.
                if (!fileCopier.fileExists(updateParams.updater))
                    fileNotFound = true;

                // 0 means updateParams now describes one combined update from myVersion to the
                // newest version.
                if (fileNotFound)
                    return -4;
                else
                    return 0;
            }
        }

        public static int getUpdateInfo(string callerExe, string xmlFileName, out VersionInfo updateParams)
        {
            updateParams = new VersionInfo();
            // On -2 the caller still receives an empty VersionInfo. Exceptions from reading the
            // file version below are not caught.
            if (!File.Exists(callerExe))
                return -2;

            return getUpdateInfo(getFileVersion(callerExe), xmlFileName, out updateParams);
        }

        /// <summary>
        /// Calculates hash for the given file.
        /// Hash is of type Sha256.
        /// Throws FileNotFoundException in case of file not found.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string calculateHashForLocalFile(string file)
        {
            // The explicit check raises FileNotFoundException, which checkHashesForUpdateFile
            // catches to report a missing file.
            if (!File.Exists(file))
            {
                throw new FileNotFoundException(file);
            }

            using (var sha256 = SHA256.Create())
            using (FileStream fs = File.OpenRead(file))
            {
                // BitConverter yields text like "AB-01-...". Removing dashes and lowercasing gives
                // 64 lowercase hex characters, the form compared with stored hashes.
                string hash = BitConverter.ToString(sha256.ComputeHash(fs));
                return hash.Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// Test all copyFilesHashes stored in the updateFile by calculation
        /// of local hashes of the corresponding files and comparison.
        /// Return true if all hashes match, false else.
        /// If allowNoHashesAtAll is set, versions without any hashes are accepted.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static bool checkHashesForUpdateFile(string file, bool allowNoHashesAtAll)
        {
            // Every version in the file is checked, not only newer ones. Paths are hashed as local
            // files, so a web source counts as missing and makes the check fail.
            List<VersionInfo> versionInfoAll = readVersions(file);

            for (int versionInd=0; versionInd < versionInfoAll.Count; versionInd++)
            {
                VersionInfo versionInfo = versionInfoAll[versionInd];
                // test for equal number of hashed files as copyFilesHashes from update file
                List<string> filesToBeHashed = new List<string>();
                // The order executable, updater, then sources matches the copyFilesHashes layout.
                filesToBeHashed.Add(versionInfo.executable);
                filesToBeHashed.Add(versionInfo.updater);
                filesToBeHashed.AddRange(versionInfo.filesToCopySource);
                // update file not hashed;
                // this is justified, as update file technically cannot contain its own hash code.

                List<string> curHashes = new List<string>();

                foreach (string curFile in filesToBeHashed)
                {
                    string curHash = "";
                    try
                    {
                        curHash = calculateHashForLocalFile(curFile);
                    }
                    catch (FileNotFoundException)
                    {
                        Trace.WriteLine("hash check failed because file does not exist: " + curFile);
                        // A single missing file ends the whole check with false.
                        return false;
                    }
                    curHashes.Add(curHash);
                }

                // Comparison is skipped only when this version stores no hashes and
                // allowNoHashesAtAll is true. The hashes above are computed regardless, so the
                // files must exist even then.
                if (!((versionInfo.copyFilesHashes.Count == 0) & allowNoHashesAtAll))
                {
                    // no hashes at all indicates a compatibility mode:
                    // this mode does not verfies hashes at all!
                    if ((curHashes.Count) != (versionInfo.copyFilesHashes.Count))
                    {
                        // files to copy and files in update file do not match here.
                        Trace.WriteLine("autoUpdaterCommon: hashes count mismatch in file: " + file + ", versionInfo: " + versionInfo.versionSerialized + "; expected: " + curHashes.Count + ", but found " + versionInfo.copyFilesHashes.Count.ToString() + " in update file.");
                        return false;
                    }

                    // compare with hashes in update file:
                    for (int i = 0; i < curHashes.Count; i++)
                    {
                        // The ordinal comparison is case-sensitive, so stored hashes must be
                        // lowercase hex to match.
                        if (curHashes[i] != versionInfo.copyFilesHashes[i])
                        {
                            Trace.WriteLine("autoUpdaterCommon: hash mismatch for file:" + filesToBeHashed[i]);
                            return false;
                        }
                    }
                }

            }

            return true;
        }

        /// <summary>
        /// Checks if a new version from the given source (xml or url) is available,
        /// compared to the version of the main executable of the running process.
        /// Returns true on success, where "success" means that it could be determined,
        /// if a newer version exists.
        /// Returns false if the current version can not be determined or the update file
        /// can not be verified.
        /// </summary>
        /// <param name="versionsFile">xml file containing version info of update files</param>
        /// <param name="newerVersionExists">true, if new version exists, false else.</param>
        /// <returns>true, if an update state could be determined. false else.</returns>
        public static bool tryCheckIfNewVersionExists(string versionsFile, out bool newerVersionExists)
        {
            // thus: main executable of the running process:
            Version myVersion;
            // The version comes from the running process's main module. An exception here is not
            // caught, unlike in the overload.
            myVersion = getFileVersion(Process.GetCurrentProcess().MainModule.FileName);

            return tryCheckIfNewVersionExists(versionsFile, myVersion, out newerVersionExists);
        }

        /// <summary>
        /// Checks if a new version from the given source (xml or url) is available.
        /// Returns true on success, where "success" means that it could be determined,
        /// if a newer version exists.
        /// Returns false if the current version can not be determined or the update file
        /// can not be verified.
        /// </summary>
        /// <param name="versionsFile">xml file containing version info of update files</param>
        /// <param name="myVersion">the version to compare. This should be the main-executable version.</param>
        /// <param name="newerVersionExists">true, if new version exists, false else.</param>
        /// <returns>true, if an update state could be determined. false else.</returns>
        public static bool tryCheckIfNewVersionExists(string versionsFile, Version myVersion, out bool newerVersionExists)
        {
            // The out value is set first so that every exit, including the catch, leaves it
            // defined.
            newerVersionExists = false;

            try
            {
                FileCopyMaybeHttp fileCopier = new FileCopyMaybeHttp();
                // A missing or unreachable versions file means the state cannot be determined.
                if (!fileCopier.fileExists(versionsFile))
                {
                    return false;
                }

                // getLastVersion throws on an empty or unreadable file, and the catch below turns
                // that into false.
                Version lastUpdateVersion = getLastVersion(versionsFile);
                Trace.WriteLineIf(myVersion == null, "myVersion == null");
                Trace.WriteLineIf(lastUpdateVersion == null, "lastVersion == null");

                if (myVersion == null || lastUpdateVersion == null)
                {
                    // current version or last version not found
                    return false;
                }
                else
                {
                    // When myVersion is equal or newer, newerVersionExists stays false and the
                    // method still returns true.
                    if (lastUpdateVersion > myVersion)
                    {
                        VersionInfo vi;

                        // This reads the versions file again and also verifies that the sources
                        // and updater exist.
                        int updatePossible = getUpdateInfo(myVersion, versionsFile, out vi);

                        // -4 means a missing file or inconsistent data, so an update whose files
                        // are unreachable is reported as undetermined rather than as available.
                        if (updatePossible < 0)
                        {
                            return false;
                        }

                        // updatePossible is either 0 or 1; 
                        // that is why bool can be assigned here.
                        newerVersionExists = updatePossible == 0;
                    }
                }

                return true;
            } catch
            {
                newerVersionExists = false;
                return false;
            }
        }

        /// <summary>
        /// Returns the version of the given file.
        /// If file is not found, a FileNotFoundException is thrown.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static Version getFileVersion(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException(fileName);
            }
            return new Version(FileVersionInfo.GetVersionInfo(fileName).FileVersion);
        }

        /// <summary>
        /// Waits for the parent process to terminate.
        /// Returns false if file open operation still fails when the timeout expires
        /// or the file does not exist.
        /// Returns true if the file can be opened before timeout.
        /// </summary>
        /// <param name="callerPath">file to be opened as file handle (for being able to check if file is open)</param>
        /// <returns></returns>
        public static bool waitTillCallerExits(string callerPath, int timeout = 5000)
        {
            int attempts = 0;
            bool sharingVio = false;
            bool completelyMissing = false;
            int sleepInterval = 50;

            do
            {
                attempts++;
                sharingVio = false;
                try
                {
                    // Opening with read/write access fails while another process still holds the
                    // file, e.g. a running executable. The stream is closed at once because
                    // success is all that matters.
                    using (BinaryReader br = new BinaryReader(File.Open(callerPath, FileMode.Open, FileAccess.ReadWrite)))
                    {
                    }
                }
                catch(Exception e)
                {
                    sharingVio = true;
                    if (e is FileNotFoundException)
                    {
                        // A missing file stops the loop immediately and leads to false.
                        completelyMissing = true;
                    }
                    // Each failed attempt waits 50 ms. With the default 5000 ms the loop makes at
                    // most 100 attempts.
                    System.Threading.Thread.Sleep(sleepInterval);
                }
            } while (sharingVio && (attempts * sleepInterval < timeout) && !completelyMissing);
            // exits as soon as an open operation does not lead in a sharing violation

            return !sharingVio;
        }

        /// <summary>
        /// Verifies that the new file has a version greater than the old one.
        /// </summary>
        /// <param name="oldFilePath"></param>
        /// <param name="newFilePath"></param>
        /// <returns></returns>
        public static bool CheckNewFileHasGreaterVersion(string oldFilePath, string newFilePath)
        {
            Version oldVersion = getFileVersion(oldFilePath);
            Version newVersion = getFileVersion(newFilePath);

            // The new version must be strictly greater, so equal versions give false. Either
            // getFileVersion call throws for a missing file.
            if (oldVersion.CompareTo(newVersion) < 0) // this means, that old < new
            {
                return true;
            } else
            {
                return false;
            }
        }

        /// <summary>
        /// Copies a given list of file source pathes to a list of destination pathes.
        /// The number of pathes of both lists must be equal.
        /// The source list can contain http addresses, which are downloaded
        /// using class FileCopyMaybeHttp.
        /// Destination and source path must either be both file or both directory paths.
        /// destinationRoot gets prepended to all destination files/dirs, if they are not rooted, already.
        /// If a local source directory exists, the whole directory tree is copied
        /// to the destination path.
        /// Return true on success, false else.
        /// </summary>
        public static bool copyFiles(string filesToCopySource, string filesToCopyDestination)
        {
            // The single pair is wrapped into one-element lists. The given root applies only if
            // the destination is not rooted.
            return copyFiles(new List<string> { filesToCopySource }, new List<string> { filesToCopyDestination }, "###");
        }
        public static bool copyFiles(List<string> filesToCopySource, List<string> filesToCopyDestination, string destinationRoot)
        {
            // Mismatched list lengths fail before anything is copied.
            if (filesToCopySource.Count != filesToCopyDestination.Count)
                return false;

            bool success = true;

            for (int i = 0; i < filesToCopySource.Count; i++)
            {
                string source = filesToCopySource[i];
                string destination = filesToCopyDestination[i];

                FileCopyMaybeHttp fileCopier = new FileCopyMaybeHttp();

                // For example, root C:\app and destination bin\a.dll give C:\app\bin\a.dll. Rooted
                // destinations stay as they are.
                if (!Path.IsPathRooted(destination))
                {
                    destination = Path.Combine(destinationRoot, destination);
                }

                // The parent folder is created first so that both the file copy and the directory
                // copy find it.
                Directory.CreateDirectory(Path.GetDirectoryName(destination));

                bool local_src_is_dir = false;
                // Web sources are never treated as directories.
                if (!fileCopier.isWebFile(source))
                {
                    local_src_is_dir = Directory.Exists(source);
                }

                if (local_src_is_dir)
                {
                    // The whole tree is copied, overwriting existing files. Errors surface as
                    // exceptions from CopyDirectory rather than through success.
                    FileSystem.CopyDirectory(source, destination, true);
                }
                else
                {
                    success = fileCopier.CopyFile(source, destination);
                }

                // The first failed copy stops the loop, and files copied before it remain in
                // place.
                if (!success)
                    break;
            }

            return success;
        }

        /// <summary>
        /// Calls File.Delete for each file of the list.
        /// destinationRoot gets prepended to all paths that are not rooted.
        /// Failing deletions are ignored; always returns true.
        /// </summary>
        /// <param name="filesToDelete"></param>
        /// <returns></returns>
        public static bool deleteFiles(List<string> filesToDelete, string destinationRoot)
        {
            foreach(string file in filesToDelete)
            {
                string filepath = file;
                if (!Path.IsPathRooted(filepath))
                {
                    // Relative paths resolve against destinationRoot, as in copyFiles.
                    filepath = Path.Combine(destinationRoot, filepath);
                }
                try
                {
                    // A path that does not exist is not an error for File.Delete, while locked or
                    // protected files throw and are skipped.
                    File.Delete(filepath);
                } catch
                {
                    // try-catch is added to be robust against failing file deletion.
                }
            }
            return true;
        }

    }
}
