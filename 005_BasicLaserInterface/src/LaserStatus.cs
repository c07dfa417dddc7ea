/*
 * Lists the states a laser controller can report; values count up from zero, so Disconnected is
 * the default.
 */
using BasicLaserInterface;

namespace BasicLaserInterface
{
    //Indicates which state current controller is in
    public enum LaserStatus
    {
        Disconnected,
        Off,
        StandingBy,
        Housekeeping,
        Operational,
        Failure,
        GoingToStandby,
        ShuttingDown,
        Unknown,
        Service,
        OscillatorOutput,
        Attenuated,
        Attenuating,
        Ignition,
        RunsOnPreset,
        EmissionOn,
        Ready,
        Running,
        Computing,
        Warming_Up,
        Shutdown,
        OnHV,
        PumpLaserIsReady,
        WakingUp,
        FlashlampsAreOn,
        /// <summary>
        /// Standby is an alias for StandingBy and shares its value, two.
        /// </summary>
        Standby = StandingBy,
    }
}
