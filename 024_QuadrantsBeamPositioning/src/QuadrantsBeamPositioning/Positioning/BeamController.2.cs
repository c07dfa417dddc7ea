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
        /// Constructor is protected, so instances come only from this class or a subclass. The
        /// index argument is stored as RetryCount.
        /// </summary>
        protected BeamController(int index, IBeamPositionerInjection injected, IBeamPositionProvider beamPositionProvider,
            IMotorProvider xMotor, IMotorProvider yMotor, ILogger logger)
        {
            Logger = logger;
            RetryCount = index;
            Injected = injected;

            SafetyChecker = new SafetyChecker(logger);
            // Named mutex keyed on the device name, created unowned, so separate processes driving
            // the same device share one lock.
            InstanceMutex = new Mutex(false, Injected.SylosDeviceName);
            
            BeamPositionProvider = beamPositionProvider;
            // X is inverted, so the X motor moves opposite to the Y motor for the same correction
            // sign.
            XAxisPositioner = new SingleAxisPositioner(xMotor, GetIsBeamWithinCorrectTarget, logger) { Invert = true };
            YAxisPositioner = new SingleAxisPositioner(yMotor, GetIsBeamWithinCorrectTarget, logger);
            RegisterRelayCommands();
            Averager = InitializeAverager();
            ConnectionChecker = new ConnectionChecker("Position Provider");
            GetIsShutterOpen = injected.GetIsShutterOpen;

            // The dummy provider only simulates feedback while feedback is enabled and the shutter
            // is open.
            if (BeamPositionProvider is DummyPositionProvider)
                (BeamPositionProvider as DummyPositionProvider).GetIsFeedbackEnabled = () => IsFeedbackEnabled && IsShutterOpen;

            Looper = new UpdateStateHelper(TimeSpan.FromMilliseconds(LooperUpdateMsWhenFeedbackOn), LooperCallback)
                { IgnoreExceptions = true, LogExceptions = true, ExceptionLogCountLimit = 3 };
            // Logging is set up only when a log root is given. Otherwise LogHandler and
            // PositionStateHelper stay null.
            if (!string.IsNullOrWhiteSpace(Injected.SylosLogsRoot))
            {
                LogHandler = new SylosLogHandler(Injected.SylosLogsRoot, Injected.SylosDeviceName, GetDataTypesToLog());
                PositionStateHelper = new UpdateStateHelper(TimeSpan.FromMilliseconds(Injected.LoggingIntervalMs), LogLooperCallback)
                    { IgnoreExceptions = true, LogExceptions = true, ExceptionLogCountLimit = 3 };
            }
        }
    }
}
