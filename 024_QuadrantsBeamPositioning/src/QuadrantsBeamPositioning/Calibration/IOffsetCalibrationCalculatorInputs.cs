using Mint.OpticalSystem;

namespace QuadrantsBeamPositioning.Calibration
{
    /// <summary>
    /// Provides optical system configuration for calculating calibration offsets.<br/>
    /// GetOpticalConfiguration:  Complete optical system configuration including all devices and their positions. <br/>
    /// SetOpticalConfiguration: Update configuration since active beam state might change (if there are VODs)
    /// </summary>
    public interface IOffsetCalibrationCalculatorInputs
    {
        /// <summary>
        /// Returns the full optical configuration that offset calculations rely on.
        /// </summary>
        OpticalDevicesConfiguration GetOpticalConfiguration();
        /// <summary>
        /// Call this whenever the active beam state changes, so later offsets use the current
        /// configuration.
        /// </summary>
        void SetOpticalConfiguration(OpticalDevicesConfiguration conf);
    }
}
