using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace autoUpdater
{
    /// <summary>
    /// The updater started by autoUpdaterAttached.launchLocalUpdate:
    /// arguments are the caller's executable, the update xml and the caller's own arguments.
    /// Waits for the caller to exit, installs the staged update over it and restarts it.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            string callerExe = args[0];
            string updateXml = args[1];
            string callerDir = Path.GetDirectoryName(callerExe);
            Version oldVersion = autoUpdaterCommon.getFileVersion(callerExe);
            autoUpdaterCommon.VersionInfo update = autoUpdaterCommon.readVersions(updateXml).Last();

            if (!autoUpdaterCommon.waitTillCallerExits(callerExe))
            {
                return 1;
            }

            bool updated = autoUpdaterCommon.checkHashesForUpdateFile(updateXml, true)
                && autoUpdaterCommon.deleteFiles(update.filesToDelete, callerDir)
                && autoUpdaterCommon.copyFiles(update.filesToCopySource, update.filesToCopyDestination, callerDir)
                && autoUpdaterCommon.copyFiles(update.executable, callerExe);

            var callerArgs = new[] { "updateFromOldVersion=" + oldVersion, "deleteAutoUpdaterFile=" + Path.GetDirectoryName(updateXml) }.Concat(args.Skip(2));
            Process.Start(callerExe, string.Join(" ", callerArgs.Select(x => "\"" + x + "\"")));
            return updated ? 0 : 2;
        }
    }
}
