namespace BeamPositioning.Models
{
    /// <summary>
    /// A position camera's settings as stored with the stabilizer: exposure, gain, trigger, frame
    /// limit, profiler options, the universal target point and the ROI.
    /// </summary>
    public class CameraConfiguration
    {
        public double IntegrationTimeMs { get; set; } = 1;
        public double Gain { get; set; }
        public bool IsTriggerExternal { get; set; }
        public long ThroughPutMbps { get; set; }
        public int PixelBinning { get; set; } = 1;

        public double MaxFrameRate { get; set; } = 10;
        public bool IsFrameLimitEnabled { get; set; }
        public bool IsPerformanceModeEnabled { get; set; }

        public double BackgroundLevel { get; set; }
        public bool ShowBeamCuts { get; set; }
        public bool CutAlongBeamAxes { get; set; }
        public string RecalculationFunction { get; set; } = "";
        public double FunctionOrder { get; set; } = 1;
        public string PreferedHeatmapScale { get; set; } = "";

        /// <summary>
        /// Target point in full-sensor coordinates, -1 to 1 on each axis.
        /// </summary>
        public double TargetX { get; set; }
        public double TargetY { get; set; }

        public ROIConfig ROI { get; set; } = new ROIConfig();
    }
}
