using EvmeVia.Software.PIDController;
using QuadrantsBeamPositioning.Positioning.Models;

namespace BeamPositioning.Models
{
    /// <summary>
    /// One stabilization stage's settings: its targets, averaging, zero offset and axis swap, the
    /// PID settings of both mirror axes, its safety limits and, for a camera stage, the camera's
    /// settings. Errors and offsets are in the detector's normalized units (-1 to 1).
    /// </summary>
    public class BeamSettings
    {
        /// <summary>
        /// Largest deviation on each axis at which the beam counts as on target; once there,
        /// feedback rests until the beam leaves the outer target.
        /// </summary>
        public double InnerMaxOkError { get; set; } = 0.02;

        public double OuterMaxOkError { get; set; } = 0.05;

        /// <summary>
        /// Positions averaged per sample, and samples waited after a mirror move before the next
        /// correction.
        /// </summary>
        public int AveragerSamples { get; set; } = 3;

        public bool SwitchXY { get; set; }

        /// <summary>
        /// Subtracted from the measured position, so the beam is kept at this point.
        /// </summary>
        public double XOffset { get; set; }
        public double YOffset { get; set; }

        public bool IsCalibrated { get; set; }

        public bool XAxisInvert { get; set; } = true;
        public bool YAxisInvert { get; set; }

        /// <summary>
        /// Null until the stage's settings are first read; the axes then keep their own.
        /// </summary>
        public PIDControllerSettings XAxisPID { get; set; }
        public PIDControllerSettings YAxisPID { get; set; }

        public SafetySettings Safety { get; set; } = new SafetySettings();

        public CameraConfiguration CameraConfiguration { get; set; }
    }
}
