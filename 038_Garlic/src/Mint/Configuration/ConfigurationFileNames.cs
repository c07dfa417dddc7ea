/*
 * Holds the JSON file names the settings are stored under, as constants, so that every reader and
 * writer of a given settings file uses exactly the same name.
 */
namespace Mint.Configuration
{
    /// <summary>
    /// Names of the files in the server's settings folder.
    /// </summary>
    public static class ConfigurationFileNames
    {
        public const string Motors = "Motors.json";
        public const string Optical = "OpticalDevices.json";
        public const string Separation = "SeparationDevices.json";
        public const string General = "General.json";
        public const string Shutter = "ShutterControl.json";
        public const string LaserControl = "LaserControl.json";
        public const string GeneralLogConfig = "GeneralLogs.json";
        public const string SensingConfig = "Sensing.json";
    }
}
