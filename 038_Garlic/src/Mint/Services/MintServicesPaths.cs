/*
 * Holds the path segments of the device's web services and builds their base addresses. Each
 * constant is one service segment, and ServiceAddress joins the scheme, host, port, serial number,
 * ApiVersion and that segment with slashes.
 */
namespace Mint.Services
{
    /// <summary>
    /// Each service is hosted at http://host:port/{serial number}/{ApiVersion}/{service segment};
    /// the UriTemplates of its operations are relative to that address.
    /// </summary>
    public static class MintServicesPaths
    {
        /// <summary>
        /// Shared by every address ServiceAddress builds, so changing it moves all services at
        /// once.
        /// </summary>
        public const string ApiVersion = "v0";

        public const string GeneralInformation = "GeneralInformation";
        public const string Authentication = "Authentication";
        public const string AmbientSensors = "AmbientSensors";
        public const string ConfigurationSourceControl = "ConfigurationSourceControl";
        public const string OpticalConfiguration = "OpticalConfiguration";
        public const string SeparationConfiguration = "SeparationConfiguration";
        public const string SensingConfiguration = "SensingConfiguration";
        public const string FakeHardware = "FakeHardware";
        public const string Laser = "Laser";
        public const string Motors = "Motors";
        public const string WavelengthControl = "WavelengthControl";
        public const string ShutterInterlock = "ShutterInterlock";
        public const string Presets = "Presets";
        public const string SavedMotorPositions = "SavedMotorPositions";
        public const string SmoothWavelengthSetter = "SmoothWavelengthSetter";
        public const string PowerMeters = "PowerMeters";
        public const string PowerFeedbacks = "PowerFeedbacks";

        public static string ServiceAddress(string host, int port, string serialNumber, string service)
        {
            // Parts are concatenated as given, with no escaping or trimming. Port 8000, serial S1
            // and Motors end in :8000/S1/v0/Motors, and a serial containing a slash adds path
            // levels.
            return "http://" + host + ":" + port + "/" + serialNumber + "/" + ApiVersion + "/" + service;
        }
    }
}
