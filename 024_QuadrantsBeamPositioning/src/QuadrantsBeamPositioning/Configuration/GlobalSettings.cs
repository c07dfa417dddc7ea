/*
 * Builds paths to the Resources, Temp and Configuration folders beside the running executable, and
 * holds process-wide static instances: a dialog shower and a default settings object.
 */
using System.Diagnostics;
using System.IO;

namespace QuadrantsBeamPositioning.Configuration
{
    public class GlobalSettings
    {
        public static string FolderRelativeToExe(string folder)
        {
            // The base directory comes from the current process's main module file, not the
            // working directory, so the paths stay the same wherever the program is launched from.
            return Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), folder);
        }

        public static string ResourcesFolder => FolderRelativeToExe("Resources");

        public static string TempFolder => FolderRelativeToExe("Temp");

        public static string ConfigurationFolder => FolderRelativeToExe("Configuration");

        /// <summary>
        /// Created once, at type initialization, with the resolver's ResolveDialogShower method
        /// passed in as a delegate.
        /// </summary>
        public static Garlic.IShowDialog ShowDialog { get; } = new Garlic.ShowDialogForActiveWindow(new WhoShowsDialogResolver().ResolveDialogShower);

        public static GlobalSettings Default { get; } = new GlobalSettings();
    }
}
