using LightComposer.Logging;

namespace LightComposer
{
    /// <summary>
    /// Application-wide settings and state. The folders can be changed from the command line.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// Holds Devices\&lt;serial number&gt; for each device configured here.
        /// </summary>
        public static string ConfigurationFolder { get; set; } = ApplicationFolders.ConfigurationFolder;

        /// <summary>
        /// Where the device servers are installed, one folder per serial number; devices whose
        /// configuration lives there are found and their servers are started from there.
        /// </summary>
        public static string SelfHostedServersFolder { get; set; } = @"C:\Programs\WinTopas4\Resources\SelfHostedServer\";

        public static AccessLevelManager AccessLevelManager { get; } = new AccessLevelManager();
    }
}
