namespace EvmeVia.Cameras.Models
{
    /// <summary>
    /// Profiler and view settings that go with a camera configuration.
    /// </summary>
    public class BeamProfilerConfiguration
    {
        public int FrameLimit { get; set; }
        public bool IsFrameLimitEnabled { get; set; }
        public bool IsPerformanceModeEnabled { get; set; }
        public bool ShowBeamCuts { get; set; }
        public bool CutAlongBeamAxes { get; set; }
        public string RecalculationFunction { get; set; }
        public double FunctionOrder { get; set; }
        public string PreferedHeatmap { get; set; }
        public int BackgroundOffset { get; set; }
    }
}
