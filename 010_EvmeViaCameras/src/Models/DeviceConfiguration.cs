namespace EvmeVia.Cameras.Models
{
    /// <summary>
    /// Camera settings applied when a camera is initialized; exposure in milliseconds, throughput
    /// in bytes per second, ROI edges in pixels.
    /// </summary>
    public class DeviceConfiguration
    {
        public bool IsROIEnabled { get; set; }
        public double ROIStartX { get; set; }
        public double ROIStartY { get; set; }
        public double ROIEndX { get; set; }
        public double ROIEndY { get; set; }
        public double ExposureTimeMs { get; set; }
        public double Gain { get; set; }
        public bool IsAutoExposureEnabled { get; set; }
        public bool IsAutoGainEnabled { get; set; }
        public bool IsExternalTriggerEnabled { get; set; }
        public long DeviceThroughtPut { get; set; }
        public int PixelBinning { get; set; }
    }
}
