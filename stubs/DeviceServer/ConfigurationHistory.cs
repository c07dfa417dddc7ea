// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: the history of its Settings files, kept in memory. A commit holds the text of
// every file, by its path in the Configuration folder ("Settings/Motors.json").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Mint.Services;

namespace DeviceServer
{
    public class ConfigurationCommit
    {
        public ConfSourceControlCommitInfo Info { get; set; }

        public Dictionary<string, string> Files { get; set; }
    }

    public class ConfigurationHistory
    {
        private const int ContextLines = 3;

        private readonly string configurationFolder;
        private readonly string settingsFolder;

        /// <summary>
        /// Oldest first.
        /// </summary>
        public List<ConfigurationCommit> Commits { get; } = new List<ConfigurationCommit>();

        public ConfigurationHistory(string configurationFolder, string settingsFolder)
        {
            this.configurationFolder = configurationFolder;
            this.settingsFolder = settingsFolder;
        }

        /// <summary>
        /// The Settings files as they are now, by their path in the Configuration folder.
        /// </summary>
        public Dictionary<string, string> ReadFiles()
        {
            if (!Directory.Exists(settingsFolder))
                return new Dictionary<string, string>();
            return Directory.GetFiles(settingsFolder, "*", SearchOption.AllDirectories)
                .ToDictionary(d => d.Substring(configurationFolder.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/'), File.ReadAllText);
        }

        /// <summary>
        /// A commit of the files as they are now; when they are as the last commit holds them, no
        /// commit is made and the last one is returned.
        /// </summary>
        public ConfigurationCommit Record(string message)
        {
            var files = ReadFiles();
            var last = Commits.LastOrDefault();
            if (last != null && !Compare(last.Files, files).Any())
                return last;
            var date = DateTime.Now;
            var content = new StringBuilder(last?.Info.Sha ?? "").Append('\n').Append(message).Append('\n').Append(date.Ticks);
            foreach (var file in files.OrderBy(d => d.Key, StringComparer.Ordinal))
                content.Append('\n').Append(file.Key).Append('\n').Append(file.Value);
            string sha;
            using (var hash = SHA1.Create())
                sha = string.Concat(hash.ComputeHash(Encoding.UTF8.GetBytes(content.ToString())).Select(d => d.ToString("x2")));
            var commit = new ConfigurationCommit { Info = new ConfSourceControlCommitInfo { Sha = sha, Message = message, Date = date }, Files = files };
            Commits.Add(commit);
            return commit;
        }

        public ConfigurationCommit Find(string sha)
        {
            var commit = Commits.FirstOrDefault(d => d.Info.Sha == sha);
            if (commit == null)
                throw new RefusedException("No commit has SHA " + sha + ".");
            return commit;
        }

        /// <summary>
        /// The commit before the given one; the first commit's parent holds no files.
        /// </summary>
        public Dictionary<string, string> ParentFiles(ConfigurationCommit commit)
        {
            var index = Commits.IndexOf(commit);
            return index > 0 ? Commits[index - 1].Files : new Dictionary<string, string>();
        }

        /// <summary>
        /// Each listed file is written as the commit holds it, or deleted when the commit has no
        /// such file.
        /// </summary>
        public void Restore(ConfigurationCommit commit, IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                var fullPath = Path.Combine(configurationFolder, path.Replace('/', Path.DirectorySeparatorChar));
                if (commit.Files.TryGetValue(path, out var text))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                    File.WriteAllText(fullPath, text);
                }
                else if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }
            }
        }

        /// <summary>
        /// The paths whose text differs from one state to the other, a file missing in one of them
        /// included.
        /// </summary>
        public static List<string> Compare(Dictionary<string, string> from, Dictionary<string, string> to)
        {
            return from.Keys.Union(to.Keys)
                .Where(d => !from.TryGetValue(d, out var before) || !to.TryGetValue(d, out var after) || before != after)
                .OrderBy(d => d, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// What turns the from state into the to state, told of the given commit.
        /// </summary>
        public static ConfSourceControlCommitFullInfo Changes(ConfigurationCommit about, Dictionary<string, string> from, Dictionary<string, string> to)
        {
            var changed = Compare(from, to);
            return new ConfSourceControlCommitFullInfo
            {
                Sha = about.Info.Sha,
                Message = about.Info.Message,
                Date = about.Info.Date,
                ChangedFiles = changed,
                Patch = string.Concat(changed.Select(d => Patch(d, from.TryGetValue(d, out var before) ? before : null, to.TryGetValue(d, out var after) ? after : null))),
            };
        }

        /// <summary>
        /// A unified diff of one file with one hunk: the lines between the common beginning and
        /// the common end are all taken out and put in anew, with three lines of context.
        /// </summary>
        private static string Patch(string path, string before, string after)
        {
            var oldLines = Lines(before);
            var newLines = Lines(after);
            var common = 0;
            while (common < oldLines.Count && common < newLines.Count && oldLines[common] == newLines[common])
                common++;
            var commonEnd = 0;
            while (commonEnd < oldLines.Count - common && commonEnd < newLines.Count - common
                   && oldLines[oldLines.Count - 1 - commonEnd] == newLines[newLines.Count - 1 - commonEnd])
                commonEnd++;
            var start = Math.Max(0, common - ContextLines);
            var oldChangeEnd = oldLines.Count - commonEnd;
            var newChangeEnd = newLines.Count - commonEnd;
            var trailing = Math.Min(commonEnd, ContextLines);
            var oldCount = oldChangeEnd + trailing - start;
            var newCount = newChangeEnd + trailing - start;

            var patch = new StringBuilder();
            patch.Append("--- ").Append(before == null ? "/dev/null" : "a/" + path).Append('\n');
            patch.Append("+++ ").Append(after == null ? "/dev/null" : "b/" + path).Append('\n');
            patch.Append($"@@ -{(oldCount == 0 ? start : start + 1)},{oldCount} +{(newCount == 0 ? start : start + 1)},{newCount} @@\n");
            for (var i = start; i < common; i++)
                patch.Append(' ').Append(oldLines[i]).Append('\n');
            for (var i = common; i < oldChangeEnd; i++)
                patch.Append('-').Append(oldLines[i]).Append('\n');
            for (var i = common; i < newChangeEnd; i++)
                patch.Append('+').Append(newLines[i]).Append('\n');
            for (var i = oldChangeEnd; i < oldChangeEnd + trailing; i++)
                patch.Append(' ').Append(oldLines[i]).Append('\n');
            return patch.ToString();
        }

        private static List<string> Lines(string text)
        {
            if (string.IsNullOrEmpty(text))
                return new List<string>();
            return text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n').ToList();
        }
    }
}
