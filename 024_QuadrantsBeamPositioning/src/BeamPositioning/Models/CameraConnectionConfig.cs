namespace BeamPositioning.Models
{
    /// <summary>
    /// Which camera gives one stage's beam position: its serial number and kind, and the settings
    /// it starts with.
    /// </summary>
    public class CameraConnectionConfig
    {
        public string SerialNumber { get; set; } = "";
        public CameraHardwareType HardwareType { get; set; }
        public CameraConfiguration Configuration { get; set; } = new CameraConfiguration();
    }
}
