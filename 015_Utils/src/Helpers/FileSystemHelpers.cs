using System.IO;
using System.Threading.Tasks;

namespace Utils
{
    public static class FileSystemHelpers
    {
        /// <summary>
        /// Directory.Exists on an unreachable network share can block for a long time, so the
        /// check gives up after this many milliseconds and reports the folder as missing.
        /// </summary>
        private const int DirectoryExistsTimeoutMs = 5000;

        public static bool DirectoryExists(string path)
        {
            var check = Task.Run(() => Directory.Exists(path));
            return check.Wait(DirectoryExistsTimeoutMs) && check.Result;
        }

        /// <summary>
        /// The text goes to a temporary file beside the target first, which then takes the
        /// target's place, so a crash never leaves a half-written file behind.
        /// </summary>
        public static void AtomicWriteAllText(string path, string contents)
        {
            var tempPath = path + ".tmp";
            File.WriteAllText(tempPath, contents);
            if (File.Exists(path))
            {
                File.Replace(tempPath, path, null);
            }
            else
            {
                File.Move(tempPath, path);
            }
        }

        public static void DeleteDirectoryIncludingReadOnlyFiles(string path)
        {
            var directory = new DirectoryInfo(path);
            foreach (var info in directory.GetFileSystemInfos("*", SearchOption.AllDirectories))
            {
                info.Attributes = FileAttributes.Normal;
            }
            directory.Attributes = FileAttributes.Normal;
            directory.Delete(true);
        }
    }
}
