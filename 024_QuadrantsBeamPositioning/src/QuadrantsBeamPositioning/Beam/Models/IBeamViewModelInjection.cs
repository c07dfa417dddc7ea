namespace QuadrantsBeamPositioning.Beam.Models
{
    /// <summary>
    /// When using beaming seeking functionality, some external functions are required.
    /// This class represents all functions required for beam positioning and stabilization from external source that actually uses it.
    /// </summary>
    public interface IBeamViewModelInjection
    {
        /// <summary>
        /// Called from the beam-seeking side so it can apply wavelength-dependent calibration
        /// offsets.
        /// </summary>
        double GetCurrentTargetWavelength();
        /// <summary>
        /// Lets beam seeking check the shutter state before it acts.
        /// </summary>
        bool GetIsShutterOpen();
    }
}
