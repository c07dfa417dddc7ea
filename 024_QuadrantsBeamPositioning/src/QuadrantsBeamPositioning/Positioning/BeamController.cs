namespace QuadrantsBeamPositioning.Positioning
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Media;
    using BeamPositioning.Models;
    using Serilog;
    using SyviMex;
    using Utils;
    using WinTopas4;
    using QuadrantsBeamPositioning.Configuration;
    using QuadrantsBeamPositioning.Detectors.Cameras;
    using QuadrantsBeamPositioning.Positioning.Helpers;
    using QuadrantsBeamPositioning.Positioning.Models;

    /// <summary>
    /// Keeps one stage's beam on target: every loop pass reads the beam position, averages it,
    /// runs the safety checks and, while feedback is on and the shutter open, hands the position
    /// to the PID of each mirror axis, which moves the motor. Once the beam is inside the inner
    /// target the corrections rest until it leaves the outer target.
    /// </summary>
    public partial class BeamController : IDisposable
    {
        const int LooperUpdateMsWhenFeedbackOn = 100;

        private BeamPosition previousPosition;
        private bool isDisposed;
        private SylosLogHandler logHandler;
        private bool isFeedbackEnabled;
        private bool wasInOuterTarget;
        private DateTime lastTimeWithPower;

        /// <summary>
        /// Getter-only auto-property, so it can be assigned only in a constructor or initializer.
        /// </summary>
        public SafetyChecker SafetyChecker { get; }

        public int Index { get; }

        public bool IsFeedbackEnabled
        {
            get => isFeedbackEnabled;
            set
            {
                isFeedbackEnabled = value;
                // Each axis clears its PID integral when feedback changes.
                XAxisPositioner.IsFeedbackEnabled = value;
                YAxisPositioner.IsFeedbackEnabled = value;

                // The target hysteresis starts again, so the beam is brought into the inner target.
                IsBeamOnTarget = IsBeamInInnerTarget;
                BeamOnTargetCounter = 0;
                startTime = value ? DateTime.UtcNow : DateTime.MaxValue;
            }
        }

        public bool IsShutterOpen { get; private set; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// The last position's power is at least the safety minimum (always, when that check is
        /// off); false while no position comes.
        /// </summary>
        public bool HasEnoughPower { get; private set; }

        /// <summary>
        /// False while a triggered sensor gets no trigger, so its values are stale.
        /// </summary>
        public bool HasSignal { get; private set; } = true;

        public bool IsBeamInInnerTarget { get; private set; }

        public bool IsBeamInOuterTarget { get; private set; }

        /// <summary>
        /// Set when the beam enters the inner target, cleared when it leaves the outer one.
        /// </summary>
        public bool IsBeamOnTarget { get; private set; }

        /// <summary>
        /// Set by an optimization that waits for this stage; cleared once the beam is in the
        /// inner target or feedback stops on a critical error.
        /// </summary>
        public bool IsInShortTermstabilizationMode { get; set; }

        /// <summary>
        /// Loop passes in a row with feedback on and the beam in the inner target.
        /// </summary>
        public uint BeamOnTargetCounter { get; private set; }

        /// <summary>
        /// From feedback switched on to the beam first in the inner target.
        /// </summary>
        public TimeSpan LastTimeToReachTarget { get; private set; }

        public TimeSpan HasNoPowerFor => HasEnoughPower ? TimeSpan.Zero : DateTime.UtcNow - lastTimeWithPower;

        public bool IsPositionerCamera => BeamPositionProvider is CameraPositionProvider;

        public bool IsCalibrating { get; private set; }

        public bool IsTestingPositioning { get; private set; }

        public void ResetNoPowerDurationMeasurer()
        {
            lastTimeWithPower = DateTime.UtcNow;
        }

        public void TriggerFeedbackState(bool enabled)
        {
            lock (ChangeStateLock)
            {
                if (IsFeedbackEnabled != enabled)
                    Logger.Information("Beam {Index} feedback {State}", Index, enabled ? "on" : "off");
                IsFeedbackEnabled = enabled;
            }
        }

        /// <summary>
        /// While the beam is on target the outer target counts, otherwise the inner one, so the
        /// axes rest between the two.
        /// </summary>
        public bool GetIsBeamWithinCorrectTarget()
        {
            return IsBeamOnTarget ? IsBeamInOuterTarget : IsBeamInInnerTarget;
        }

        public PositioningSnapshot GetCurrentSnapshot(bool forceUpdate)
        {
            var position = LastPosition;
            if (forceUpdate)
            {
                var fresh = ReadPosition(true);
                if (fresh != null)
                    position = BeamPositionHelper.SwitchXYAndApplyOffset(fresh, Settings.XOffset, Settings.YOffset, Settings.SwitchXY);
            }

            return new PositioningSnapshot()
            {
                Time = DateTime.Now,
                BeamPosition = position,
                MotorXTargetPosition = XAxisPositioner.Motor.GetTargetPosition(),
                MotorYTargetPosition = YAxisPositioner.Motor.GetTargetPosition(),
                MotorXActualPosition = XAxisPositioner.Motor.GetActualPosition(),
                MotorYActualPosition = YAxisPositioner.Motor.GetActualPosition(),
            };
        }

        private BeamPosition ReadPosition(bool forceUpdate)
        {
            lock (positionLock)
                return BeamPositionProvider?.GetBeamPosition(forceUpdate);
        }

        private PositionAverager InitializeAverager()
        {
            return new PositionAverager(Math.Max(1, Settings.AveragerSamples));
        }

        private void LooperCallback()
        {
            if (isDisposed)
                return;

            IsShutterOpen = GetIsShutterOpen();
            HasSignal = !Injected.SensorRequiresTrigger || Injected.SensorExternalTriggerFrequencyHz > 0;

            var raw = ReadPosition(false);
            if (raw == null)
            {
                ConnectionChecker.ReportConnectionFailure();
                IsConnected = ConnectionChecker.IsConnected;
                OnNoPosition();
                return;
            }
            ConnectionChecker.ReportConnectionSuccess();
            IsConnected = true;

            LastPositionRaw = raw;
            var position = BeamPositionAverager.GetAveragedPosition(
                BeamPositionHelper.SwitchXYAndApplyOffset(raw.DeepCloneUsingJsonSerialization(), Settings.XOffset, Settings.YOffset, Settings.SwitchXY));

            previousPosition = LastPosition;
            LastPosition = position;
            LastPositionSwapInvariant = BeamPositionHelper.SwitchXYIfRequired(position, Settings.SwitchXY);
            ParametricBeamPositionSeries.Append(LastPositionSwapInvariant.X, LastPositionSwapInvariant.Y);

            UpdatePower(position);
            UpdateTargets(position);

            SafetyChecker.PerformPositionSafetyCheck(position, previousPosition ?? position, IsFeedbackEnabled, Settings.Safety);
            CheckMotorPositions();
            if (SafetyChecker.HasCriticalErrors && IsFeedbackEnabled)
            {
                StopOnCriticalError();
                return;
            }

            if (wasInOuterTarget && !IsBeamInOuterTarget && IsFeedbackEnabled)
                Injected.BeamOutOfOuterTargetHook(Index);
            wasInOuterTarget = IsBeamInOuterTarget;

            if (IsInShortTermstabilizationMode && IsBeamInInnerTarget && HasEnoughPower)
                IsInShortTermstabilizationMode = false;

            // Mild errors (too little power, a fast jump) pause the corrections for this pass.
            if (!IsFeedbackEnabled || !IsShutterOpen || !HasSignal || SafetyChecker.HasErrors)
                return;

            instanceMutex.WaitOne();
            try
            {
                XAxisPositioner.OnNewPosition(position.X, Settings.AveragerSamples);
                YAxisPositioner.OnNewPosition(position.Y, Settings.AveragerSamples);
            }
            finally
            {
                instanceMutex.ReleaseMutex();
            }
        }

        private void OnNoPosition()
        {
            HasEnoughPower = false;
            IsBeamInInnerTarget = false;
            IsBeamInOuterTarget = false;
            BeamOnTargetCounter = 0;

            if (DateTime.UtcNow - lastErrorTime > TimeSpan.FromSeconds(10))
            {
                lastErrorTime = DateTime.UtcNow;
                Logger.Warning("Beam {Index}: no beam position from {Provider}", Index, BeamPositionProvider?.GetType().Name);
            }
        }

        private void UpdatePower(BeamPosition position)
        {
            HasEnoughPower = !Settings.Safety.MinPowerLimit || position.Intensity >= Settings.Safety.MinPowerRequired;
            if (HasEnoughPower)
                lastTimeWithPower = DateTime.UtcNow;
        }

        private void UpdateTargets(BeamPosition position)
        {
            IsBeamInInnerTarget = HasEnoughPower && Math.Abs(position.X) <= Settings.InnerMaxOkError && Math.Abs(position.Y) <= Settings.InnerMaxOkError;
            IsBeamInOuterTarget = HasEnoughPower && Math.Abs(position.X) <= Settings.OuterMaxOkError && Math.Abs(position.Y) <= Settings.OuterMaxOkError;

            if (IsBeamInInnerTarget)
                IsBeamOnTarget = true;
            else if (!IsBeamInOuterTarget)
                IsBeamOnTarget = false;

            if (!IsFeedbackEnabled || !IsBeamInInnerTarget)
            {
                BeamOnTargetCounter = 0;
                return;
            }

            BeamOnTargetCounter++;
            if (startTime != DateTime.MaxValue)
            {
                LastTimeToReachTarget = DateTime.UtcNow - startTime;
                startTime = DateTime.MaxValue;
            }
        }

        /// <summary>
        /// Once a second, each motor against the stage's mirror in the default position.
        /// </summary>
        private void CheckMotorPositions()
        {
            var defaultPosition = Injected.DefaultPosition;
            if (!Settings.Safety.LimitMotorPositions || defaultPosition == null || DateTime.UtcNow - lastCheckTime < TimeSpan.FromSeconds(1))
                return;
            lastCheckTime = DateTime.UtcNow;

            var isFirstMirror = Index == 1;
            try
            {
                SafetyChecker.PerformMotorPositionsSafetyCheck(XAxisPositioner.Motor.GetActualPosition(), YAxisPositioner.Motor.GetActualPosition(),
                    isFirstMirror ? defaultPosition.X1 : defaultPosition.X2, isFirstMirror ? defaultPosition.Y1 : defaultPosition.Y2,
                    IsFeedbackEnabled, Settings.Safety);
            }
            catch (MotorProviderCommunicationException)
            {
            }
        }

        private void StopOnCriticalError()
        {
            Logger.Error("Beam {Index} stabilization stopped: {Errors}", Index,
                string.Join("; ", SafetyChecker.Errors.Where(e => e.IsCritical).Select(e => e.ErrorId + " " + e.ErrorName)));
            TriggerFeedbackState(false);
            IsInShortTermstabilizationMode = false;
            Injected.StopOnCriticalAction();
        }

        private static Brush Convert(bool isOk)
        {
            return new SolidColorBrush(isOk ? Color.FromRgb(76, 175, 80) : Color.FromRgb(248, 182, 85));
        }

        #region Zero offset, calibration and positioning test

        private void RegisterRelayCommands()
        {
            SetCurrentPositionAsZeroCommand = new RelayCommand<object>(SetCurrentPositionAsZero);
            ClearZeroOffsetCommand = new RelayCommand<object>(ClearZeroOffset);
            CalibrateCommand = new RelayCommand<object>(() => _ = CalibrateAsync());
            TestPositioningCommand = new RelayCommand<object>(() => _ = TestPositioningAsync());
            StopCalibrationCommand = new RelayCommand<object>(StopCalibration);
        }

        /// <summary>
        /// The beam is kept where it is now from then on.
        /// </summary>
        public void SetCurrentPositionAsZero()
        {
            var position = LastPosition;
            if (position == null)
                return;

            Settings.XOffset += position.X;
            Settings.YOffset += position.Y;
            averager = InitializeAverager();
        }

        public void ClearZeroOffset()
        {
            Settings.XOffset = 0;
            Settings.YOffset = 0;
            averager = InitializeAverager();
        }

        public void StopCalibration()
        {
            CalibrationCTS?.Cancel();
            StabilizationSystemTestCTS?.Cancel();
        }

        /// <summary>
        /// Moves each motor alone to learn which beam axis it moves, in which direction and how
        /// far; the axes' PID gains follow. Feedback is off meanwhile and back as it was after.
        /// </summary>
        public async Task CalibrateAsync()
        {
            if (IsCalibrating)
                return;
            IsCalibrating = true;
            CalibrationErrorMessage = "";
            CalibrationCTS = CancellationTokenSource.CreateLinkedTokenSource(cancelSource.Token);
            var wasFeedbackEnabled = IsFeedbackEnabled;
            TriggerFeedbackState(false);
            try
            {
                if (LastPosition == null)
                {
                    CalibrationErrorMessage = "There is no beam position to calibrate with.";
                    return;
                }

                var result = await BeamCalibrator.Calibrate(XAxisPositioner, YAxisPositioner, GetCurrentSnapshot, () => HasEnoughPower,
                    Settings.Safety, Logger, CalibrationCTS.Token);
                if (!result.Success)
                {
                    CalibrationErrorMessage = result.ErrorMessage;
                    return;
                }

                Settings.SwitchXY ^= result.AreAxesSwapped;
                Settings.IsCalibrated = true;
                averager = InitializeAverager();
                Logger.Information("Beam {Index} calibrated: X gain {XGain}, Y gain {YGain}, axes swapped {Swapped}",
                    Index, result.XAxisGain, result.YAxisGain, result.AreAxesSwapped);
            }
            catch (OperationCanceledException)
            {
                CalibrationErrorMessage = "Calibration was stopped.";
            }
            catch (MotorProviderCommunicationException)
            {
                CalibrationErrorMessage = "The motors cannot be reached.";
            }
            finally
            {
                IsCalibrating = false;
                TriggerFeedbackState(wasFeedbackEnabled);
            }
        }

        /// <summary>
        /// Sends the mirrors to random positions within the tested range and lets feedback bring the
        /// beam back, run after run, until stopped.
        /// </summary>
        public async Task<List<PositioningTestResult>> TestPositioningAsync()
        {
            if (IsTestingPositioning)
                return new List<PositioningTestResult>();
            IsTestingPositioning = true;
            StabilizationSystemTestCTS = CancellationTokenSource.CreateLinkedTokenSource(cancelSource.Token);
            try
            {
                var inputs = new CalibrationTester.CalibrationTestInputs()
                {
                    XAxisPositioner = XAxisPositioner,
                    YAxisPositioner = YAxisPositioner,
                    GetPositioningSnapshot = GetCurrentSnapshot,
                    GetIsBeamInInnerTarget = () => IsBeamInInnerTarget,
                    TriggerFeedbackState = TriggerFeedbackState,
                    GetBeamOnTargetCounter = () => BeamOnTargetCounter,
                    GetLastTimeToReachTarget = () => LastTimeToReachTarget,
                    TestsFolder = GlobalSettings.TempFolder,
                };
                var results = await CalibrationTester.PerformPositioningTest(inputs, Settings.Safety, StabilizationSystemTestCTS.Token);
                Logger.Information("Beam {Index} positioning test: {Successes} of {Runs} runs reached the inner target",
                    Index, results.Count(r => r.IsSuccess), results.Count);
                return results;
            }
            catch (OperationCanceledException)
            {
                return new List<PositioningTestResult>();
            }
            finally
            {
                IsTestingPositioning = false;
            }
        }

        #endregion

        #region Settings, provider and connection

        /// <summary>
        /// The stage's settings with the axes' current PID settings and directions and, for a
        /// camera, the camera's settings.
        /// </summary>
        public BeamSettings GetSettings()
        {
            Settings.XAxisPID = XAxisPositioner.PID.Settings;
            Settings.YAxisPID = YAxisPositioner.PID.Settings;
            Settings.XAxisInvert = XAxisPositioner.Invert;
            Settings.YAxisInvert = YAxisPositioner.Invert;
            if (BeamPositionProvider is ICameraConfiguration camera)
                Settings.CameraConfiguration = camera.GetConfiguration();
            return Settings;
        }

        public void ApplySettings(BeamSettings settings)
        {
            Settings = settings;
            if (settings.XAxisPID != null)
                XAxisPositioner.PID.Settings = settings.XAxisPID;
            if (settings.YAxisPID != null)
                YAxisPositioner.PID.Settings = settings.YAxisPID;
            XAxisPositioner.Invert = settings.XAxisInvert;
            YAxisPositioner.Invert = settings.YAxisInvert;
            averager = InitializeAverager();
            if (BeamPositionProvider is ICameraConfiguration camera)
                camera.ApplyConfiguration(settings.CameraConfiguration);
        }

        /// <summary>
        /// Takes the provider the controller was built with.
        /// </summary>
        public void SetBeamPositionProvider()
        {
            _bpp = positionProvider;
            if (_bpp != null)
                Logger.Information("Beam {Index} reads its position from {Provider}", Index, _bpp.GetType().Name);
        }

        /// <summary>
        /// Asks the provider every refresh time whether its detector answers; the loop reports its
        /// reads in between.
        /// </summary>
        private ConnectionChecker PrepareConnectionChecker()
        {
            var checker = new ConnectionChecker("Position Provider");
            connectionStateHelper = new UpdateStateHelper(checker.RefreshTime,
                () => IsConnected = checker.CheckConnection(() => BeamPositionProvider?.CheckConnection() ?? false))
                { IgnoreExceptions = true, LogExceptions = true, ExceptionLogCountLimit = 3 };
            return checker;
        }

        #endregion

        #region Logging

        private string DataType(string value) => "Stage" + Index + "_" + value;

        /// <summary>
        /// The values logged to the archive, under the device's name, every logging interval.
        /// </summary>
        public IEnumerable<string> GetDataTypesToLog()
        {
            return new[] { "X", "Y", "Intensity", "MotorX", "MotorY", "IsFeedbackEnabled", "IsOnTarget" }.Select(DataType);
        }

        private void LogLooperCallback()
        {
            var position = LastPosition;
            if (position == null)
                return;

            var values = new List<Tuple<string, double>>
            {
                Tuple.Create("X", position.X),
                Tuple.Create("Y", position.Y),
                Tuple.Create("Intensity", position.Intensity),
                Tuple.Create("IsFeedbackEnabled", IsFeedbackEnabled ? 1.0 : 0.0),
                Tuple.Create("IsOnTarget", IsBeamOnTarget ? 1.0 : 0.0),
            };
            try
            {
                values.Add(Tuple.Create("MotorX", XAxisPositioner.Motor.GetActualPosition()));
                values.Add(Tuple.Create("MotorY", YAxisPositioner.Motor.GetActualPosition()));
            }
            catch (MotorProviderCommunicationException)
            {
            }

            var now = DateTime.Now;
            lock (LogLock)
            {
                if (logHandler == null)
                    return;
                foreach (var value in values)
                    logHandler.LogMeasurementMaybeNewDataType(DataType(value.Item1), now, value.Item2);
            }
        }

        #endregion

        public void Dispose()
        {
            if (isDisposed)
                return;
            isDisposed = true;

            cancelSource.Cancel();
            Looper?.Dispose();
            positionStateHelper?.Dispose();
            connectionStateHelper?.Dispose();
            XAxisPositioner.Dispose();
            YAxisPositioner.Dispose();
            lock (LogLock)
            {
                logHandler?.Dispose();
                logHandler = null;
            }
            (positionProvider as IDisposable)?.Dispose();
            instanceMutex.Dispose();
        }
    }
}
