/*
 * Drives the optical output to a requested wavelength and group delay dispersion (GDD), retrying a
 * configured number of times and reporting progress through property-change notifications.
 * SetOutput records the visible shutter states and pulse-picker divider, cancels any running
 * attempt, then calls SetWavelength once per try. Each try computes targets with CalculateOutput,
 * moves the compressor motors and, on C3Pv2 systems, the XY motors, then sets the wavelength and
 * checks the result. It may then stabilize the output beam and finally restore the shutters. A
 * beam pre-position map is read from a JSON file when the object is built, edited by failed and
 * successful tries, and written back in Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BeamPositioning.Models;
using LightComposer.Configuration;
using LightComposer.GlobalHelpers;
using LightComposer.GlobalHelpers.SystemVersion;
using LightComposer.Setters.MotorSetter;
using LightComposer.Setters.ShutterSetter;
using LightComposer.Setters.WavelengthSetter.Helpers;
using LightComposer.Setters.WavelengthSetter.Models;
using LightComposer.WavelengthSetter;
using Mint.Abstractions;
using Mint.Services;
using Newtonsoft.Json;
using PropertyChanged;
using QuadrantsBeamPositioning.Calibration;
using Serilog;
using Garlic;
using LightComposer.Setters.BeamSetter;
using Utils;

namespace LightComposer.Setters.WavelengthSetter
{
    public class WavelengthSetter : INotifyPropertyChanged, IDisposable
    {
        private SystemVersion _systemVersion;

        /// <summary>
        /// Starts at NoWork, which IsWorking counts as idle, so a new instance reports no activity.
        /// </summary>
        private WavelengthSettingState _state = WavelengthSettingState.NoWork;

        /// <summary>
        /// Holds the token source for the SetOutput call that is running now, and StopSetting
        /// cancels it; each SetOutput call replaces it with a new source.
        /// </summary>
        private CancellationTokenSource _cancelSetWl;

        /// <summary>
        /// Set true in the constructor and set false only when a SetOutput call ends in Fail; while
        /// it is true, AdjustBeamAfterSettingWavelength waits for stabilization up to four times
        /// instead of starting a single optimization.
        /// </summary>
        private bool _initializing;

        private bool _disposedValue;

        /// <summary>
        /// Starts as a failed result, so a reader that looks before any SetOutput call sees a
        /// failure instead of null.
        /// </summary>
        SetOutputResult _lastSetOutputResult = new SetOutputResult { Failed = true };

        public event PropertyChangedEventHandler PropertyChanged;

        public ILogger Logger { get; }

        /// <summary>
        /// This is called again at every use, so a configuration change made during a run is seen
        /// by the steps that follow it.
        /// </summary>
        public Func<WavelengthSetterConfiguration> WavelengthSetterConfigurationFunc { get; }

        public SetOutputResult LastSetOutputResult
        {
            get
            {
                return _lastSetOutputResult;
            }

            private set
            {
                if (object.Equals(_lastSetOutputResult, value))
                {
                    return;
                }

                _lastSetOutputResult = value;
                this.OnPropertyChanged("LastSetOutputResult");
            }
        }

        public SystemVersion SystemVersion
        {
            get
            {
                return _systemVersion;
            }

            set
            {
                if (_systemVersion == value)
                {
                    return;
                }

                _systemVersion = value;
                this.OnPropertyChanged("SystemVersion");
            }
        }

        /// <summary>
        /// True for every state except Fail, NoWork and Success; for example, Preparation and
        /// SoftFail both count as working.
        /// </summary>
        public bool IsWorking => State is not WavelengthSettingState.Fail and not WavelengthSettingState.NoWork and not WavelengthSettingState.Success;

        /// <summary>
        /// Backing property that raises State, IsWorking and its own name; writes go through State
        /// so that transitions are logged.
        /// </summary>
        private WavelengthSettingState _State
        {
            get
            {
                return _state;
            }

            set
            {
                if (_state == value)
                {
                    return;
                }

                _state = value;
                this.OnPropertyChanged("State");
                this.OnPropertyChanged("IsWorking");
                this.OnPropertyChanged("_State");
            }
        }

        public WavelengthSettingState State
        {
            get => _State;
            private set
            {
                if (State == value)
                {
                    return;
                }

                // Logged before the assignment, so the message holds both the old and the new
                // value.
                Logger.Debug("Wavelength setter state was changed from {previousState} to {newState}", _State, value);
                _State = value;
                this.OnPropertyChanged("IsWorking");
                this.OnPropertyChanged("State");
            }
        }

        private IBeamStabilization OutputBeamStabilization { get; }

        public Locator Topas { get; }

        private CompressorCalculator CompressorCalculator { get; }

        private ConfigurationPaths ConfigurationFilePaths { get; }

        private PrePositionMap BeamPrePosMap { get; }

        private CancellationTokenSource CancelSetWl
        {
            get
            {
                return _cancelSetWl;
            }

            set
            {
                if (object.Equals(_cancelSetWl, value))
                {
                    return;
                }

                _cancelSetWl = value;
                this.OnPropertyChanged("CancelSetWl");
            }
        }

        private C3Pv2MotorSetter C3Pv2MotorSetter { get; }

        public bool Initializing
        {
            private get
            {
                return _initializing;
            }

            set
            {
                if (_initializing == value)
                {
                    return;
                }

                _initializing = value;
                this.OnPropertyChanged("Initializing");
            }
        }

        /// <summary>
        /// An empty pre-position map is assigned before the file is read, so a missing or
        /// unreadable file leaves that empty map in place. The error only goes to Trace.
        /// </summary>
        public WavelengthSetter(Locator topas, CompressorCalculator compressorCalculator, IBeamStabilization outputBeamStabilizer, ConfigurationPaths configurationFilePaths, Func<WavelengthSetterConfiguration> getConfiguration, ILogger logger, SystemVersion systemVersion)
        {
            Topas = topas;
            Logger = logger;
            CompressorCalculator = compressorCalculator;
            OutputBeamStabilization = outputBeamStabilizer;
            ConfigurationFilePaths = configurationFilePaths;
            WavelengthSetterConfigurationFunc = getConfiguration;
            BeamPrePosMap = new PrePositionMap();
            SystemVersion = systemVersion;
            C3Pv2MotorSetter = new C3Pv2MotorSetter();
            Initializing = true;

            try
            {
                BeamPrePosMap = JsonConvert.DeserializeObject<PrePositionMap>(File.ReadAllText(ConfigurationFilePaths.BeamPositionPrePosFile))!;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine($"WavelengthSetter initialization error, could not deserialize PrePositionMap: {e}");
            }
        }

        /// <summary>
        /// Errors from stopping beam stabilization are logged and not rethrown, so the cancellation
        /// below still runs.
        /// </summary>
        public void StopSetting()
        {
            try
            {
                OutputBeamStabilization?.StopOptimizations();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed stopping beam stabilization");
            }

            // Null until the first SetOutput call creates a token source.
            CancelSetWl?.Cancel();
        }

        public async Task<SetOutputResult> SetOutput(SetOutputInputs input)
        {
            // Records which visible shutters are open, keyed by shutter index, before anything
            // moves; HandleShuttersAfterSettingWavelength uses this to restore them after a
            // successful try. Hidden shutters are left out and so are never restored.
            Dictionary<int, bool> shutters = Topas.ServicesProvider.ShutterInterlockService.GetState()
               .Shutters
               .Where(d => !d.IsHidden)
               .ToDictionary(d => d.Index, d => d.IsShutterOpen);

            StopSetting();
            // Waits through Waiter until State is NoWork, Success or Fail. The failure delegate is
            // always false and the token comes from a source that nothing cancels.
            await Waiter.WaitTillTrueOfFailed(() => State == WavelengthSettingState.NoWork || State == WavelengthSettingState.Success || State == WavelengthSettingState.Fail, () => false,
                TimeSpan.FromSeconds(0),
                new CancellationTokenSource().Token);

            // The token is captured in a local, so this run keeps checking its own token even if a
            // later call replaces CancelSetWl.
            CancelSetWl = new CancellationTokenSource();
            CancellationToken cancel = CancelSetWl.Token;
            SetOutputResult singleTryResult = null;
            int? currentPPDivider = null;

            // The divider is recorded only when an output shutter is configured; it is restored
            // after a failure or after a successful try.
            if (WavelengthSetterConfigurationFunc().HasOutputShutter)
            {
                currentPPDivider = Topas.LaserControlViewModel.FullState.PulsePickerDivider;
            }

            int retry = 0;
            // Math.Max makes at least one try: a setting of 3 allows up to three tries, while 0 or
            // a negative value still gives one.
            while (retry < Math.Max(1, WavelengthSetterConfigurationFunc().TriesToSetWavelength))
            {
                try
                {
                    singleTryResult = await SetWavelength(input, shutters, currentPPDivider, cancel);
                    if (!singleTryResult.Failed)
                    {
                        // A success returns at once, because shutters and the divider were already
                        // restored inside SetWavelength.
                        LastSetOutputResult = singleTryResult;
                        return singleTryResult;
                    }

                    // Removes the pre-position entry for this wavelength under the key that
                    // BeamSetterHelper builds from the failed result's interaction and GDD
                    // position.
                    BeamPrePosMap._Delete(input.Wavelength, BeamSetterHelper.GetBeamPrePositionMapKey(singleTryResult.InteractionToUse, singleTryResult.GDDPosition));
                    Logger.Error($"{JsonConvert.SerializeObject(input)} failed with reason: {singleTryResult.FailReason}");
                }
                catch (Exception e)
                {
                    // Exceptions from a try are caught, so the loop goes on; singleTryResult then
                    // keeps the value from the previous try, or null if the first try threw.
                    exceptionLogger.logException(e);
                }

                OutputBeamStabilization.StopOptimizations();
                // SoftFail marks the gap between tries, and IsWorking stays true during it.
                State = WavelengthSettingState.SoftFail;

                // A cancelled run stops retrying at once and goes on to the failure handling
                // below.
                if (cancel.IsCancellationRequested)
                {
                    break;
                }

                retry++;
            }
            // Reached only after every try failed or the run was cancelled: the shutters are
            // closed and, if configured, the recorded divider is restored.
            Topas.ServicesProvider.ShutterInterlockService.SetOpenCloseShutter(false);
            ShutterSetterHelper.SetOutputShutter(false, this);

            if (currentPPDivider.HasValue && WavelengthSetterConfigurationFunc().OutputBeamStabilization.SetDefaultPP)
            {
                Topas.ServicesProvider.LaserService.SetPulsePickerDivider(currentPPDivider.Value);
            }

            State = WavelengthSettingState.Fail;
            // This can be null if every try threw, and the null is then stored and returned.
            LastSetOutputResult = singleTryResult;
            Initializing = false;
            return singleTryResult;
        }

        /// <summary>
        /// Works out targets without moving anything. The wavelength and interaction come from the
        /// input when SetWavelength is set, and otherwise from the current optical output. A GDD of
        /// NaN means no GDD will be set, and WillSetGDD is derived from that.
        /// </summary>
        public SetOutputResult CalculateOutput(SetOutputInputs input)
        {
            string interactionToUse;
            double wl;
            double gddValue = double.NaN;
            WavelengthCalculationResult gddPosition = new Mint.Services.WavelengthCalculationResult();
            if (input.SetWavelength)
            {
                wl = input.Wavelength;
                interactionToUse = InteractionHelper.DetermineInteractionToUse(input,
                    Topas);

                // A blank interaction means the requested wavelength cannot be produced, so the
                // result fails.
                if (string.IsNullOrWhiteSpace(interactionToUse))
                {
                    return new SetOutputResult()
                    {
                        WillSetGDD = false,
                        WillSetWavelength = false,

                        Failed = true,
                        GDD = gddValue,
                        FailReason = "Invalid wavelength " + input.Wavelength
                    };
                }
            }
            else
            {
                wl = Topas.OutputControlViewModel.OpticalOutput.Wavelength;
                interactionToUse = Topas.OutputControlViewModel.OpticalOutput.Interaction;
            }

            // Without a GDD request, gddValue is still NaN here, so the result has WillSetGDD
            // false and an empty GDD position.
            if (!input.SetGDD)
            {
                return new SetOutputResult
                {
                    InteractionToUse = interactionToUse,
                    Wavelength = wl,
                    WillSetWavelength = input.SetWavelength,
                    GDD = gddValue,
                    WillSetGDD = !double.IsNaN(gddValue),
                    GDDPosition = gddPosition,

                    Failed = false
                };
            }

            // DetermineGDD may return NaN. With NaN, a SuppliedValue request fails, while any
            // other logic succeeds without setting the GDD.
            gddValue = GddHelpers.DetermineGDD(input, interactionToUse, wl, CompressorCalculator);
            if (!double.IsNaN(gddValue))
            {
                // The filter accepts every offset name unless UseSpecificGDDOffset is set; then
                // only names matching SpecificGDDOffset pass, ignoring case.
                gddPosition = CompressorCalculator.CalculateDispersionPositionsWithOffsetFilter(interactionToUse,
                    wl,
                    gddValue,
                    d => !input.UseSpecificGDDOffset || string.Equals(d, input.SpecificGDDOffset, StringComparison.InvariantCultureIgnoreCase));
            }
            else if (input.GDDLogic == SetOutputInputs.GddSetLogic.SuppliedValue)
            {
                return new SetOutputResult
                {
                    WillSetGDD = false,
                    WillSetWavelength = false,

                    Failed = true,
                    FailReason = "Invalid gdd " + input.GDD
                };
            }

            return new SetOutputResult
            {
                InteractionToUse = interactionToUse,
                Wavelength = wl,
                WillSetWavelength = input.SetWavelength,
                GDD = gddValue,
                WillSetGDD = !double.IsNaN(gddValue),
                GDDPosition = gddPosition,

                Failed = false
            };
        }

        /// <summary>
        /// One full attempt. The order is: compute targets, slow-tune GDD, start the GDD motors,
        /// move the C3Pv2 XY motors, set the wavelength, wait for the GDD motors, check, wait for
        /// the shutter, stabilize the beam, return the XY motors, then restore the shutters. Any
        /// failed step returns its result at once.
        /// </summary>
        private async Task<SetOutputResult> SetWavelength(SetOutputInputs input, IReadOnlyDictionary<int, bool> shuttersState, int? finalPPDivider, CancellationToken cancellationToken)
        {
            State = WavelengthSettingState.Preparation;
            SetOutputResult output = CalculateOutput(input);
            if (output.Failed)
            {
                return output;
            }

            // This changes the caller's input object, so once fast tuning is turned off it stays
            // off for later retries in the same SetOutput call.
            if (GddHelpers.CheckGDDMessagesRequireMovement(output.GDDPosition, Topas, WavelengthSetterConfigurationFunc))
            {
                input.FastTuneGDD = false;
            }

            State = WavelengthSettingState.MovingMotorsToInitialPosition;
            // SlowTuneGDD may return a new result object, so output is reassigned and checked
            // again.
            output = GddHelpers.SlowTuneGDD(input, output, this, Topas, WavelengthSetterConfigurationFunc, BeamPrePosMap, OutputBeamStabilization);

            if (output.Failed)
            {
                return output;
            }

            SetWavelengthAndWaitResult setWLResult = null;
            bool gddMotorsOnTarget;

            try
            {
                if (output.WillSetGDD)
                {
                    Logger.Information("Setting motors for GDD setting");
                    // Only the targets are set here; the wait for these motors comes after the
                    // wavelength has been set.
                    MotorPositionSetter.SetMotorTargetPosition(output.GDDPosition, Topas, WavelengthSetterConfigurationFunc);
                }

                // The XY motor moves, and their return later on, are skipped when FastTuneGDD is
                // set.
                if (SystemVersion == SystemVersion.C3Pv2 && !input.FastTuneGDD)
                {
                    Logger.Information("Setting C3Pv2 specific motors to required positions");
                    output = await C3Pv2MotorSetter.MoveXYMotorsToRequiredPositions(output, cancellationToken, Topas, WavelengthSetterConfigurationFunc);
                    if (output.Failed)
                    {
                        return output;
                    }
                }

                if (output.WillSetWavelength)
                {
                    Logger.Information("Setting wavelength");
                    IOutputControlViewModel outputControlModel = Topas.OutputControlViewModel;
                    var wlData = new WavelengthDataSingleInteraction
                    {
                        Interaction = output.InteractionToUse,
                        Wavelength = output.Wavelength,
                    };

                    setWLResult = await outputControlModel.SetWavelengthAndWaitTillCompletionAsync(wlData, cancellationToken, 0);
                }

                if (output.WillSetGDD)
                {
                    Logger.Information("Waiting GDD motors to reach target");
                    gddMotorsOnTarget = await MotorPositionSetter.WaitForMotorsOnTarget(output.GDDPosition, cancellationToken, Topas);
                }
                else
                {
                    gddMotorsOnTarget = true;
                }
            }
            catch (TaskCanceledException)
            {
                output.Fail("Cancelled");
                return output;
            }

            Logger.Information("Checking system state after setting wavelength");
            // A null setWLResult means no wavelength move was requested.
            output = CheckStateAfterSettingWavelength(cancellationToken, output, gddMotorsOnTarget, setWLResult);
            if (output.Failed)
            {
                return output;
            }

            Logger.Information("Waiting until topas server to unlock shutters control");
            await ShutterSetterHelper.WaitForShutterToOpen(Topas, cancellationToken);
            // Even after the wait, a shutter held closed for safety fails the try.
            if (Topas.OutputControlViewModel.IsShutterTemporarilyClosedDueSafetyReasons)
            {
                output.Fail("Can't open shutter");
                return output;
            }

            // The stabilization check is run again before the wait below, using the current
            // configuration.
            if (BeamSetterHelper.IsBeamStabilizationEnabledAndValid(output.InteractionToUse, output.Wavelength, OutputBeamStabilization, WavelengthSetterConfigurationFunc) && !input.FastTuneGDD)
            {
                await AdjustBeamAfterSettingWavelength(cancellationToken, output);
            }

            if (BeamSetterHelper.IsBeamStabilizationEnabledAndValid(output.InteractionToUse, output.Wavelength, OutputBeamStabilization, WavelengthSetterConfigurationFunc) && !input.FastTuneGDD)
            {
                // Gives stabilisation algorithm a slight delay to start
                await Task.Delay(400, cancellationToken);
                // A failed or timed-out wait fails the try, whatever
                // AdjustBeamAfterSettingWavelength did.
                if (!await BeamSetterHelper.WaitForOutputBeamStabilization(output, OutputBeamStabilization, WavelengthSetterConfigurationFunc, cancellationToken))
                {
                    output.Fail("Output beam stabilization failed");
                    return output;
                }
            }

            if (SystemVersion == SystemVersion.C3Pv2 && !input.FastTuneGDD)
            {
                output = await C3Pv2MotorSetter.ReturnXYMotorsToInitialPosition(output, cancellationToken, Topas, WavelengthSetterConfigurationFunc);
                if (output.Failed)
                {
                    return output;
                }
            }

            // Blocks the calling thread for one second before the shutters are restored.
            Thread.Sleep(1000);
            HandleShuttersAfterSettingWavelength(input, shuttersState, finalPPDivider, output);

            State = WavelengthSettingState.Success;
            return output;
        }

        /// <summary>
        /// Each condition that holds calls Fail on the same result; a null setWLResult adds no
        /// failure.
        /// </summary>
        private static SetOutputResult CheckStateAfterSettingWavelength(CancellationToken cancel, SetOutputResult output, bool gddMotorsOnTarget, SetWavelengthAndWaitResult setWLResult)
        {
            if (cancel.IsCancellationRequested)
            {
                output.Fail("Cancelled");
            }

            if (!gddMotorsOnTarget)
            {
                output.Fail("Compressor motors failed to reach target");
            }

            if (setWLResult != null && !setWLResult.IsSuccess)
            {
                output.Fail("Wavelength calibration motors failed to reach target");
            }

            return output;
        }

        private async Task AdjustBeamAfterSettingWavelength(CancellationToken cancellationToken, SetOutputResult output)
        {
            // Opens every shutter except the output one, using a new result object that is then
            // thrown away.
            ShutterSetterHelper.SetAllShuttersExceptOutput(true, Topas, WavelengthSetterConfigurationFunc, this, new SetOutputResult());
            Logger.Information("Enabling all shutters except output. Setting laser pulse picker to 1 and initializing single output beam stabilization procedure.");

            if (WavelengthSetterConfigurationFunc().OutputBeamStabilization.SetDefaultPP)
            {
                // Sets the divider to 1 for stabilization; HandleShuttersAfterSettingWavelength
                // restores the recorded divider later.
                Topas.ServicesProvider.LaserService.SetPulsePickerDivider(1);
            }
            await Task.Delay(700, cancellationToken);

            State = WavelengthSettingState.AdjustingOutputBeam;
            // Makes up to four optimize-and-wait rounds with 700 ms between them and stops at the
            // first that stabilizes. The outcome is not returned, because SetWavelength's own wait
            // decides whether the try fails.
            if (Initializing)
            {
                for (int i = 1; i <= 4; i++) // 4 tries
                {
                    Logger.Information($"Trying to stabilize beam, try {i} of 4");
                    OutputBeamStabilization.StartOptimizeOnce();
                    var stabilized = await BeamSetterHelper.WaitForOutputBeamStabilization(output,
                        OutputBeamStabilization,
                        WavelengthSetterConfigurationFunc,
                        cancellationToken);

                    if (stabilized)
                    {
                        break;
                    }

                    await Task.Delay(700, cancellationToken);
                }
            }
            else
            {
                // If beam stabilization has been initialized, this it's safe to assume system has already been calibrated to some extent, so no need to wait to stabilize completely.
                OutputBeamStabilization.StartOptimizeOnce();
            }
        }

        /// <summary>
        /// With FastTuneGDD set this returns at once, so the shutters, the divider and the saved
        /// pre-position are all left as they are.
        /// </summary>
        private void HandleShuttersAfterSettingWavelength(SetOutputInputs input, IReadOnlyDictionary<int, bool> shuttersState, int? finalPPDivider, SetOutputResult output)
        {
            Logger.Information("Handling shutters afters setting wavelength");
            if (input.FastTuneGDD)
            {
                return;
            }

            // The output shutter is restored only when its index was in the recorded state, that
            // is, when it was not hidden.
            if (WavelengthSetterConfigurationFunc().HasOutputShutter && shuttersState.ContainsKey(WavelengthSetterConfigurationFunc().OutputShutterIndex))
            {
                Logger.Information($"Setting output shutter: {shuttersState[WavelengthSetterConfigurationFunc().OutputShutterIndex]}");
                ShutterSetterHelper.SetOutputShutter(shuttersState[WavelengthSetterConfigurationFunc().OutputShutterIndex], this);
            }

            if (WavelengthSetterConfigurationFunc().HasOutputShutter && finalPPDivider.HasValue && WavelengthSetterConfigurationFunc().OutputBeamStabilization.SetDefaultPP)
            {
                Logger.Information($"Setting PP divider to: {finalPPDivider.Value}");
                Topas.ServicesProvider.LaserService.SetPulsePickerDivider(finalPPDivider.Value);
            }

            ShutterSetterHelper.SetAllShuttersExceptOutput(shuttersState, Topas, WavelengthSetterConfigurationFunc, this);
            // Saves the current mirror positions into the pre-position map, which Dispose writes
            // to disk.
            BeamSetterHelper.SaveCurrentBeamMirrorPositionsAsPrePosition(output, BeamPrePosMap, OutputBeamStabilization, WavelengthSetterConfigurationFunc);
        }

        /// <summary>
        /// Stops any run and writes the pre-position map atomically to the file it was read from.
        /// Write errors go only to Trace, and _disposedValue makes later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposedValue)
            {
                return;
            }

            if (disposing)
            {
                StopSetting();
                try
                {
                    FileSystemHelpers.AtomicWriteAllText(ConfigurationFilePaths.BeamPositionPrePosFile, JsonConvert.SerializeObject(BeamPrePosMap, Formatting.Indented));
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.Write($" WavelengthSetter Dispose error: {e}");
                }
            }

            _disposedValue = true;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
