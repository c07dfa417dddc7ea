// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: the history of its configuration (see ConfigurationHistory). A commit is made at
// start and each time the server saves a settings file; restoring one writes its files back and
// the device starts again on them, as on a restart.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Mint.Services;

namespace DeviceServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ConfigurationSourceControlService : IConfigurationSourceControlService
    {
        private readonly DeviceState device;

        public ConfigurationSourceControlService(DeviceState device)
        {
            this.device = device;
        }

        public string CreateConfigurationRestorePoint(string commitMessage)
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                    return device.History.Record(string.IsNullOrWhiteSpace(commitMessage) ? "Restore point" : commitMessage).Info.Sha;
            });
        }

        /// <summary>
        /// With RestoreAllFiles, files the commit does not hold are deleted; otherwise only the
        /// listed files are written back (or deleted when the commit does not hold them). The
        /// restore is committed in turn.
        /// </summary>
        public void RestoreConfigurationToCommit(ConfigurationRestoreSettings commitMessage)
        {
            Operation.Run(() =>
            {
                if (commitMessage == null)
                    throw new RefusedException("No commit to restore given.");
                lock (device.Sync)
                {
                    var commit = device.History.Find(commitMessage.CommitSha);
                    var current = device.History.ReadFiles();
                    var paths = commitMessage.RestoreAllFiles ? commit.Files.Keys.Union(current.Keys).ToList() : commitMessage.FilesToRestore ?? new List<string>();
                    if (paths.Count == 0)
                        throw new RefusedException("No files to restore given.");
                    var unknown = paths.FirstOrDefault(d => !commit.Files.ContainsKey(d) && !current.ContainsKey(d));
                    if (unknown != null)
                        throw new RefusedException("Neither the commit nor the configuration has a file " + unknown + ".");
                    device.History.Restore(commit, paths);
                    device.Load();
                    device.History.Record($"Restored {(commitMessage.RestoreAllFiles ? "all files" : string.Join(", ", paths))} to \"{commit.Info.Message}\" ({commit.Info.Sha})");
                }
            });
        }

        public Stream GetFullServerConfigurationAsZip(string commitSha)
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                    return GeneralInformationService.Reply(Zip(device.History.Find(commitSha)), "application/zip");
            }, () => new MemoryStream());
        }

        public Stream GetFullServerConfigurationAsZip2(string commitSha)
        {
            return GetFullServerConfigurationAsZip(commitSha);
        }

        private static byte[] Zip(ConfigurationCommit commit)
        {
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (var file in commit.Files)
                {
                    using (var entry = new StreamWriter(archive.CreateEntry(file.Key).Open()))
                        entry.Write(file.Value);
                }
            }
            return zip.ToArray();
        }

        public Stream GetSingleFile(ConfSourceControlFileID id)
        {
            return Operation.Run(() =>
            {
                if (id == null)
                    throw new RefusedException("No file given.");
                lock (device.Sync)
                {
                    if (!device.History.Find(id.CommitSha).Files.TryGetValue(id.FilePath ?? "", out var text))
                        throw new RefusedException("Commit " + id.CommitSha + " has no file " + id.FilePath + ".");
                    return GeneralInformationService.Reply(Encoding.UTF8.GetBytes(text), "text/plain");
                }
            }, () => new MemoryStream());
        }

        public ConfSourceControlHistory GetAllCommitsHistory()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    return new ConfSourceControlHistory
                    {
                        Commits = device.History.Commits.Select(d => new ConfSourceControlCommitInfo { Sha = d.Info.Sha, Message = d.Info.Message, Date = d.Info.Date }).ToList()
                    };
                }
            });
        }

        /// <summary>
        /// What the commit changed from the one before it.
        /// </summary>
        public ConfSourceControlCommitFullInfo GetFullCommitInfo(string commitSha)
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    var commit = device.History.Find(commitSha);
                    return ConfigurationHistory.Changes(commit, device.History.ParentFiles(commit), commit.Files);
                }
            });
        }

        /// <summary>
        /// What turns A's files into B's, told of B.
        /// </summary>
        public ConfSourceControlCommitFullInfo CompareTwoCommits(string BaseCommitSha, string BCommitSha)
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    var a = device.History.Find(BaseCommitSha);
                    var b = device.History.Find(BCommitSha);
                    return ConfigurationHistory.Changes(b, a.Files, b.Files);
                }
            });
        }

        /// <summary>
        /// What restoring the commit would change in the files as they are now.
        /// </summary>
        public ConfSourceControlCommitFullInfo CompareCommitToCurrentState(string commitSha)
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    var commit = device.History.Find(commitSha);
                    return ConfigurationHistory.Changes(commit, device.History.ReadFiles(), commit.Files);
                }
            });
        }
    }
}
