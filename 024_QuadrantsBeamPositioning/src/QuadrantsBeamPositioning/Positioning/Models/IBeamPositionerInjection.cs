namespace QuadrantsBeamPositioning.Positioning.Models
{
    /// <summary>
    /// When using beaming seeking functionality, some external functions are required.
    /// This class represents all functions required for beam positioning and stabilization from external source that actually uses it.
    /// </summary>
    public interface IBeamPositionerInjection
    {
        /// <summary>
        /// When hook is triggered, it means some stabilization hardware should move to increase the beam value.
        /// </summary>
        bool BeamOutOfOuterTargetHook(int stageIndex);

        /// <summary>
        /// Invoked when an error is severe enough that stabilization must stop.
        /// </summary>
        void StopOnCriticalAction();

        string SylosLogsRoot { get; }

        /// <summary>
        /// The interval is in milliseconds.
        /// </summary>
        int LoggingIntervalMs { get;}

        string SylosDeviceName { get; }
        int BeamId { get; }

        /// <summary>
        /// When true, the sensor only reports after a trigger, and the frequency below applies.
        /// </summary>
        bool SensorRequiresTrigger { get; }
        double SensorExternalTriggerFrequencyHz { get; }
        BeamPositioning.Models.DoubleXYPositions DefaultPosition { get; }

        bool GetIsShutterOpen();
    }
}
