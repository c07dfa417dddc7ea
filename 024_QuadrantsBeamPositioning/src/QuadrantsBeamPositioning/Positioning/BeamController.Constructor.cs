/*
 * Builds one mirror stage's beam controller by wiring its injected settings, position provider and
 * two motors into per-axis positioners, an averager, a connection monitor, a periodic update loop
 * and optional data logging. Both axis positioners share the same on-target check,
 * GetIsBeamWithinCorrectTarget. The update loop and the logging loop are only built here, with
 * their callbacks and intervals.
 */
using System;
using System.Threading;
using BeamPositioning.Models;
using QuadrantsBeamPositioning.Detectors.Dummy;
using QuadrantsBeamPositioning.Positioning.Helpers;
using QuadrantsBeamPositioning.Positioning.Models;
using Serilog;
using SyviMex;
using UpdateStateHelper = Utils.UpdateStateHelper;

namespace QuadrantsBeamPositioning.Positioning
{
    public partial class BeamController : IDisposable
    {
        /// <summary>
        /// The index (1 for the first mirror's stage, 2 for the second) names the stage's offsets,
        /// default position and logged values.
        /// </summary>
        public BeamController(int index, IBeamPositionerInjection injected, IBeamPositionProvider beamPositionProvider,
            IMotorProvider xMotor, IMotorProvider yMotor, ILogger logger)
        {
            // A null logger leaves the field as it was, and the field is set before the Logger
            // uses below.
            if (logger != null)
                this.logger = logger;
            Index = index;
            Injected = injected;

            SafetyChecker = new SafetyChecker(Logger);
            // A named mutex, not owned at creation, so instances given the same device name share
            // one lock.
            instanceMutex = new Mutex(false, Injected.SylosDeviceName);
            
            // Set before the dummy check below, which reads BeamPositionProvider.
            positionProvider = beamPositionProvider;
            // Only the X axis inverts its motor direction.
            XAxisPositioner = new SingleAxisPositioner(xMotor, GetIsBeamWithinCorrectTarget, Logger) { Invert = true };
            YAxisPositioner = new SingleAxisPositioner(yMotor, GetIsBeamWithinCorrectTarget, Logger);
            CurrentViewPortManager = SymmetricalViewPortManager;
            RegisterRelayCommands();
            averager = InitializeAverager();
            connectionMonitor = PrepareConnectionChecker();
            GetIsShutterOpen = injected.GetIsShutterOpen;
            // Starts the power timestamp at construction time, in UTC.
            lastTimeWithPower = DateTime.UtcNow;

            // The lambda reads the flags on each call, so the dummy provider follows later changes
            // to feedback and shutter state.
            if (BeamPositionProvider is DummyPositionProvider)
                (BeamPositionProvider as DummyPositionProvider).GetIsFeedbackEnabled = () => IsFeedbackEnabled && IsShutterOpen;

            // Exceptions from LooperCallback are swallowed, and only the first three are logged.
            Looper = new UpdateStateHelper(TimeSpan.FromMilliseconds(LooperUpdateMsWhenFeedbackOn), LooperCallback)
                { IgnoreExceptions = true, LogExceptions = true, ExceptionLogCountLimit = 3 };
            // Logging is set up only when a log root is given. Otherwise logHandler and
            // positionStateHelper stay null.
            if (!string.IsNullOrWhiteSpace(Injected.SylosLogsRoot))
            {
                logHandler = new SylosLogHandler(Injected.SylosLogsRoot, Injected.SylosDeviceName, GetDataTypesToLog());
                positionStateHelper = new UpdateStateHelper(TimeSpan.FromMilliseconds(Injected.LoggingIntervalMs), LogLooperCallback)
                    { IgnoreExceptions = true, LogExceptions = true, ExceptionLogCountLimit = 3 };
            }
        }
    }
}
