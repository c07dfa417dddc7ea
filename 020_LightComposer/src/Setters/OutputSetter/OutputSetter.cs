/*
 * Drives a light source to a requested output wavelength and GDD (group delay dispersion), retries
 * failed attempts, and puts shutters, attenuators and the pulse picker back in order afterwards.
 * The public SetOutput works out the target output, holds a one-slot semaphore so only one setting
 * runs at a time, and hands over to the private SetOutput. That overload snapshots the shutters
 * and runs SetWavelength up to the configured number of tries. Each try closes shutters, moves
 * GDD, XY and beam-steering motors, sets the wavelength, can stabilise the output beam, and then
 * restores shutters and saves beam mirror pre-positions. The State property carries the progress,
 * and IsWorking, derived from it, makes new requests return early while a setting runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using QuadrantsBeamPositioning.Calibration;
using Garlic;
using Mint.Abstractions;
using Newtonsoft.Json;
using Serilog;
using OutputControlViewModel = LightComposer.OutputControl.OutputControlViewModel;
using LightComposer.Attenuator;
using LightComposer.Configuration;
using LightComposer.Device.Helpers;
using LightComposer.GlobalHelpers;
using LightComposer.GlobalHelpers.SystemVersion;
using LightComposer.OutputControl;
using LightComposer.OutputControl.ChannelSettings;
using LightComposer.Setters.BeamSetter;
using LightComposer.Setters.MotorSetter;
using LightComposer.Setters.OutputSetter.Helpers;
using LightComposer.Setters.OutputSetter.Models;
using LightComposer.Setters.ShutterSetter;
using Utils;
using Mint.Services;
using System.Diagnostics;
using System.ComponentModel;

namespace LightComposer.Setters.OutputSetter;

public class OutputSetter : INotifyPropertyChanged, IDisposable
{
    #region Private Fields

    /// <summary>
    /// Backing value for _State; it is read only through _State and State.
    /// </summary>
    private WavelengthSetter.WavelengthSettingState _state;

    /// <summary>
    /// A count of one lets only one public SetOutput call past its wait at a time; it is released
    /// in that method's finally block.
    /// </summary>
    private SemaphoreSlim SetOutputSemaphore { get; } = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Starts out failed, so LastSetOutputResult reports failure until a setting succeeds.
    /// </summary>
    private SetOutputResult _lastSetOutputResult = new() { Failed = true };

    private SystemVersion _systemVersion;

    /// <summary>
    /// Token source for the setting now in progress. The private SetOutput replaces it at each
    /// call, and StopSetting cancels it.
    /// </summary>
    private CancellationTokenSource _cancelSetWl;

    /// <summary>
    /// Cancelled at the start of each public SetOutput call, so a call still waiting on the
    /// semaphore gives up its wait.
    /// </summary>
    private CancellationTokenSource _setOutputCancellationTokenSource = new();

    private bool _initializing;

    private OutputConfiguration _outputConfiguration;

    /// <summary>
    /// Guard that makes SetWavelengthAfterKeyStroke return at once while an earlier keystroke is
    /// still being handled.
    /// </summary>
    private bool _ignoreWavelengthChanged;

    private AttenuatorViewModel _laserAttenuator;

    private AttenuatorViewModel _opaAttenuator;

    private bool _disposedValue;

    #endregion

    #region X

    #region Public Properties
    
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public ILogger Logger { get; }

    /// <summary>
    /// Each attenuator here gets OutputSettingIsInProgress set to true during a full (not
    /// fast-tune) setting, and false again on success and in the public SetOutput finally block.
    /// </summary>
    public List<ExternalAttenuatorViewModel> ExternalAttenuators { get; } = [];

    public SetOutputResult LastSetOutputResult
    {
        get => _lastSetOutputResult;
        private set
        {
            if (Equals(_lastSetOutputResult, value))
                return;
            _lastSetOutputResult = value;
            OnPropertyChanged(nameof(LastSetOutputResult));
        }
    }

    /// <summary>
    /// Indexes of the shutters handled as output shutters: closed after all tries fail, and checked
    /// when shutter states are restored.
    /// </summary>
    public List<int> OutputShutters { get; } = [];

    public Locator Topas { get; }

    /// <summary>
    /// True for every state except Fail, Idle and Success, so SoftFail between retries and all the
    /// in-progress steps count as working.
    /// </summary>
    public bool IsWorking =>
        State != WavelengthSetter.WavelengthSettingState.Fail &&
        State != WavelengthSetter.WavelengthSettingState.Idle &&
        State != WavelengthSetter.WavelengthSettingState.Success;

    /// <summary>
    /// Called at each use instead of being cached, so every step reads the configuration as it is
    /// at that moment.
    /// </summary>
    public System.Func<WavelengthSetterConfiguration> WavelengthSetterConfigurationFunc { get; }
    #endregion

    #region Internal Properties

    /// <summary>
    /// Private setter that raises change events for State and IsWorking. State writes through it
    /// after logging the transition.
    /// </summary>
    private WavelengthSetter.WavelengthSettingState _State
    {
        get => _state;
        set
        {
            if (_state == value) return;
            _state = value;
            OnPropertyChanged(nameof(State));
            OnPropertyChanged(nameof(IsWorking));
            OnPropertyChanged(nameof(_State));
        }
    }

    private SystemVersion SystemVersion
    {
        get => _systemVersion;
        set
        {
            if (_systemVersion == value)
                return;
            _systemVersion = value;
            OnPropertyChanged(nameof(SystemVersion));
        }
    }

    /// <summary>
    /// The setter logs each transition from the old state to the new one before storing it. Setting
    /// the same value does nothing.
    /// </summary>
    public WavelengthSetter.WavelengthSettingState State
    {
        get => _State;
        private set
        {
            if (State == value)
                return;

            Logger.Debug("Wavelength setter state was changed from {previousState} to {newState}", _State, value);
            this._State = value;
            OnPropertyChanged(nameof(IsWorking));
            OnPropertyChanged(nameof(State));
        }
    }
    
    private CompressorCalculator CompressorCalculator { get; }

    private ConfigurationPaths ConfigurationFilePaths { get; }

    private PrePositionMap BeamPrePosMap { get; }

    private CancellationTokenSource CancelSetWl
    {
        get => _cancelSetWl;
        set
        {
            if (Equals(_cancelSetWl, value))
                return;
            _cancelSetWl = value;
            OnPropertyChanged(nameof(CancelSetWl));
        }
    }

    private C3Pv2MotorSetter C3Pv2MotorSetter { get; }

    private CancellationTokenSource SetOutputCancellationTokenSource
    {
        get => _setOutputCancellationTokenSource;
        set
        {
            if (Equals(_setOutputCancellationTokenSource, value))
                return;
            _setOutputCancellationTokenSource = value;
            OnPropertyChanged(nameof(SetOutputCancellationTokenSource));
        }
    }

    private bool Initializing
    {
        get => _initializing;
        set
        {
            if (_initializing == value)
                return;
            _initializing = value;
            OnPropertyChanged(nameof(Initializing));
        }
    }

    private OutputConfiguration OutputConfiguration
    {
        get => _outputConfiguration;
        set
        {
            if (Equals(_outputConfiguration, value))
                return;
            _outputConfiguration = value;
            OnPropertyChanged(nameof(OutputConfiguration));
        }
    }

    public AttenuatorViewModel LaserAttenuator
    {
        get => _laserAttenuator;
        set
        {
            if (Equals(_laserAttenuator, value))
                return;
            _laserAttenuator = value;
            OnPropertyChanged(nameof(LaserAttenuator));
        }
    }

    public AttenuatorViewModel OPAAttenuator
    {
        get => _opaAttenuator;
        set
        {
            if (Equals(_opaAttenuator, value))
                return;
            _opaAttenuator = value;
            OnPropertyChanged(nameof(OPAAttenuator));
        }
    }
    
    #endregion

    #endregion

    /// <summary>
    /// Any failure reading or parsing the pre-position file is written to Trace and is not
    /// rethrown. BeamPrePosMap then stays as the empty map created just above.
    /// </summary>
    public OutputSetter(Locator topas, CompressorCalculator compressorCalculator,
        ConfigurationPaths configurationFilePaths, Func<WavelengthSetterConfiguration> getConfiguration,
        ILogger logger, SystemVersion systemVersion)
    {
        Topas = topas;
        Logger = logger;
        CompressorCalculator = compressorCalculator;
        ConfigurationFilePaths = configurationFilePaths;
        WavelengthSetterConfigurationFunc = getConfiguration;
        BeamPrePosMap = new PrePositionMap();
        SystemVersion = systemVersion;
        C3Pv2MotorSetter = new C3Pv2MotorSetter();

        // Set to false only when every try in the private SetOutput fails.
        Initializing = true;

        try
        {
            BeamPrePosMap = JsonConvert.DeserializeObject<PrePositionMap>(File.ReadAllText(ConfigurationFilePaths.BeamPositionPrePosFile));
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"WavelengthSetter initialization error, could not deserialize PrePositionMap: {ex}");
        }

        
    }

    /// <summary>
    /// Stops any beam optimisation first, logging instead of throwing if that fails, and then
    /// cancels the running setting's token. A null stabiliser only skips the first step.
    /// </summary>
    public void StopSetting(BeamPositioning.Models.IBeamStabilization outputBeamStabilization)
    {
        try
        {

            outputBeamStabilization?.StopOptimizations();


        }
        catch (Exception ex)
        {

            Logger.Error(ex, "Failed stopping beam stabilization");
        }


        CancelSetWl?.Cancel();
    }

    /// <summary>
    /// Returns the calculated output unchanged when it cannot start: already working, null input,
    /// no semaphore within five seconds, a failed calculation, or an exception.
    /// </summary>
    public async Task<SetOutputResult> SetOutput(SetOutputInputs requiredLaserOutput,
        OutputControlViewModel outputControl)
    {
        var output = OutputHelpers.CalculateOutput(requiredLaserOutput, Topas, CompressorCalculator,
            outputControl.ChannelSettings.GeneralSettings.Interaction, outputControl.CurrentGDD);

        if (IsWorking || requiredLaserOutput == null)
            return output;

        // Cancelling the old source ends a previous call still waiting below. Its WaitAsync then
        // throws OperationCanceledException, which leaves that call directly because the wait sits
        // outside the try block.
        SetOutputCancellationTokenSource?.Cancel();
        SetOutputCancellationTokenSource = new CancellationTokenSource();
        // Waits at most 5000 ms for the semaphore. If it times out, the method returns before the
        // try block, so the finally block's Release does not run for a slot it never took.
        var isSemaphoreAcquired =
            await SetOutputSemaphore.WaitAsync(TimeSpan.FromMilliseconds(5000), SetOutputCancellationTokenSource.Token);
        if (!isSemaphoreAcquired)
        {
            Logger.Error("Failed to set output. Reason: unable to cancel the previous output setting task.");
            return output;
        }

        try
        {
            Logger.Information($"Setting output to: {requiredLaserOutput.Wavelength} nm with {requiredLaserOutput.GDD} fs2.");

            if (output.Failed)
            {
                Logger.Error("Output setting has failed. Failed to calculate output properties. Reason: " + output.FailReason);
                return output;
            }

            // While the flag is true, the view model is told to ignore output changes as the
            // target wavelength and GDD preset info are written into it.
            outputControl.IgnoreOutputChanges = true;
            outputControl.TargetWavelengthToSet = output.Wavelength;
            outputControl = GddHelpers.UpdateGDDPresetsInfo(outputControl, Topas);
            outputControl.IgnoreOutputChanges = false;

            // Raised through the application dispatcher so that handlers run on the UI thread. The
            // event is raised on this setter, using the view model's property names.
            Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    OnPropertyChanged(nameof(outputControl.ValidGDDRange));
                    OnPropertyChanged(nameof(outputControl.ValidGDDRangeForDisplay));
                }
            ));

            OutputConfiguration = outputControl.OutputConfiguration;
            
            // The inputs are passed on unchanged; the private overload recalculates the output for
            // every try.
            var result = await SetOutput(requiredLaserOutput ,outputControl.ChannelSettings.GeneralSettings.Interaction,
                outputControl.HasOutputBeamStabilization, outputControl.ChannelSettings.OutputBeamStabilizationSettings, outputControl.OutputBeamStabilizer);

            OutputHelpers.CheckOutputResult(outputControl, Logger, result, Topas);

            Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    OnPropertyChanged(nameof(outputControl.ValidGDDRange));
                    OnPropertyChanged(nameof(outputControl.ValidGDDRangeForDisplay));
                }
            ));

            if (result.IsSuccess)
            {
                // The result's GDD is in fs² and the view model keeps thousands, so 1500 fs²
                // becomes 1.5.
                outputControl.CurrentGDDInThousands = result.GDD / 1000;
            }
            return result;
        }
        catch (Exception ex)
        {
            Logger.Error($"Could not set Output: {ex}");
            return output;
        }
        finally
        {
            SetOutputSemaphore.Release();
            // Called with true here and with false at the start of the private SetOutput, so each
            // setting is wrapped in that pair of calls.
            Topas.ServicesProvider.ShutterInterlockService.CloseLaserOutputBeforeChangingShutter(true);
            foreach (ExternalAttenuatorViewModel attenuator in ExternalAttenuators)
            {
                attenuator.OutputSettingIsInProgress = false;
            }

            // If an exception or early return left State at an in-progress step, it is forced to
            // Fail. Otherwise IsWorking would stay true and every later request would return
            // early.
            if (IsWorking)
            {
                State = WavelengthSetter.WavelengthSettingState.Fail;
            }
        }
    }

    /// <summary>
    /// Handles a wavelength typed into the view model. Values outside WavelengthRange (bounds
    /// included) and inputs whose output calculation fails are dropped with no error.
    /// </summary>
    public async Task SetWavelengthAfterKeyStroke(OutputControlViewModel outputControl, string interactionToUse, double? gdd = null)
    {
        if (IsWorking || _ignoreWavelengthChanged)
            return;
        _ignoreWavelengthChanged = true;

        try
        {
            if (outputControl.TargetWavelength > outputControl.WavelengthRange.To ||
                outputControl.TargetWavelength < outputControl.WavelengthRange.From)
                return;

            // A trial calculation on inputs built for the new wavelength. If it fails, nothing is
            // moved.
            if (OutputHelpers.CalculateOutput(
                    OutputHelpers.GetOutputSettingsForNewWavelength(outputControl.TargetWavelength, outputControl.ChannelSettings.GddSettings,
                        outputControl.OutputServices.CompressorCalculator, this, outputControl.CurrentGDD), Topas,
                    CompressorCalculator, interactionToUse, outputControl.CurrentGDD).Failed)
                return;
            
            var input = OutputHelpers.GetOutputSettingsForNewWavelength(outputControl.TargetWavelength,
                outputControl.ChannelSettings.GddSettings, outputControl.OutputServices.CompressorCalculator, this, outputControl.CurrentGDD);
            // gdd is given in thousands of fs², so 2.5 becomes 2500.
            if (gdd != null)
                input.GDD = (double)gdd * 1000;
                
            await SetOutput(input, outputControl);
        }
        finally
        {
            _ignoreWavelengthChanged = false;
        }
    }

    /// <summary>
    /// Sets only the GDD. Fast tuning is used for steps small enough, and a fast-tuned result is
    /// then checked against the view model's target up to three more times.
    /// </summary>
    public async Task<ActionResult> SetGDD(DispersionData data, OutputControlViewModel outputControl, int retryCount = 0)
    {
        if (IsWorking)
            return ActionResult.FailResult;

        // Checks that the compressor can reach data.GDD at the present wavelength before anything
        // moves.
        if (!outputControl.OutputServices.CompressorCalculator.CalculateDispersionPositions(Topas.OutputControlViewModel.OpticalOutput.Interaction, outputControl.ActualWavelength,
                data.GDD).IsSuccess)
        {
            return new ErrorActionResult("Invalid GDD.");
        }

        // The step in fs² between current and target GDD, both in thousands. For example, current
        // 2.0 and target 2.3 give |−0.3| × 1000 = 300.
        var diff = Math.Round(Math.Abs(outputControl.CurrentGDDInThousands - outputControl.TargetGDDInThousands) * 1000);
        // Fast tuning needs a target that is a number, the preference turned on, and a step no
        // larger than FastTuneGDDThreshold. With the 300 fs² step above and a threshold of 500, it
        // is used.
        var useFastTune = !double.IsNaN(outputControl.TargetGDDInThousands) &&
                          outputControl.ChannelSettings.GddSettings.PreferFastTuningForSmallGDDSteps &&
                          diff <= outputControl.WavelengthSetterConfiguration.FastTuneGDDThreshold;
        if ((await SetOutput(new SetOutputInputs
            {
                GDD = data.GDD,
                GDDLogic = SetOutputInputs.GddSetLogic.SuppliedValue,
                FastTuneGDD = useFastTune
            }, outputControl)).Failed)
        {
            return ActionResult.FailResult;
        }

        // The view model's current GDD is set to the target only after SetOutput succeeds.
        outputControl.CurrentGDDInThousands = outputControl.TargetGDDInThousands;

        if (!useFastTune)
            return ActionResult.OKResult;

        // If the target (in thousands, times 1000) differs from the GDD just sent by more than
        // 1e-7, the call repeats with the target rounded to three decimals. For example, 1.23456
        // becomes 1235 fs². The retry's own result is not checked; this path returns OKResult
        // after it.
        var msg = Math.Abs(outputControl.TargetGDDInThousands * 1000 - data.GDD);
        //retry to make sure that GDD is set correctly
        if (retryCount < 3 && msg > 0.0000001)
        {
            data = new DispersionData { GDD = Math.Round(outputControl.TargetGDDInThousands, 3) * 1000 };
            await SetGDD(data, outputControl, retryCount + 1);
        }
        return (ActionResult.OKResult);
    }

    /// <summary>
    /// Runs the retry loop around SetWavelength. Success is returned at once; after the last failed
    /// try, output shutters are closed, the pulse picker divider is restored, and State becomes
    /// Fail.
    /// </summary>
    private async Task<SetOutputResult> SetOutput(SetOutputInputs input, string interactionToUse, bool hasOutputBeamStabilizer,
        OutputBeamStabilizationSettings outputBeamStabilizationSettings, BeamPositioning.Models.IBeamStabilization beamStabilization)
    {
        Topas.ServicesProvider.ShutterInterlockService.CloseLaserOutputBeforeChangingShutter(false);
        // Snapshot of each visible shutter's open state, keyed by index and taken before anything
        // moves. It is used later to restore the shutters.
        var shutters = Topas.ServicesProvider.ShutterInterlockService.GetState().Shutters.Where(d => !d.IsHidden)
            .ToDictionary(d => d.Index, d => d.IsShutterOpen);

        // Cancels any setting still running and waits until State is Idle, Success or Fail, so the
        // new token and state changes do not clash with the old run.
        StopSetting(beamStabilization);
        await Waiter.WaitTillTrueOfFailed(() => State == WavelengthSetter.WavelengthSettingState.Idle ||
                                                State == WavelengthSetter.WavelengthSettingState.Success ||
                                                State == WavelengthSetter.WavelengthSettingState.Fail, () => false);

        CancelSetWl = new CancellationTokenSource();
        var cancel = CancelSetWl.Token;

        SetOutputResult?singleTryResult = null; 
        int? currentPPDivider = null;
        // The divider is recorded only when the configuration has an output shutter. It is
        // restored later, when SetDefaultPP is set.
        if (WavelengthSetterConfigurationFunc().HasOutputShutter)
            currentPPDivider = Topas.LaserControlViewModel.FullState.PulsePickerDivider;

        var retry = 0;
        // Math.Max makes at least one try run even when TriesToSetWavelength is zero or negative.
        while (retry < Math.Max(1, WavelengthSetterConfigurationFunc().TriesToSetWavelength))
        {
            try
            {
                singleTryResult = await SetWavelength(input, shutters, currentPPDivider, interactionToUse, hasOutputBeamStabilizer, outputBeamStabilizationSettings,
                    beamStabilization, cancel);

                if (!singleTryResult.Failed)
                {
                    LastSetOutputResult = singleTryResult;
                    return (singleTryResult);
                }

                // Removes the pre-position entry for this wavelength and key, so later runs do not
                // start the beam-steering motors from the positions used by the failed try.
                BeamPrePosMap._Delete(input.Wavelength,
                    BeamSetterHelper.GetBeamPrePositionMapKey(singleTryResult.InteractionToUse, singleTryResult.GDDPosition));

                Logger.Error(JsonConvert.SerializeObject(input) + " failed with reason: " + singleTryResult.FailReason);
            }
            catch (Exception ex)
            {
                Logger.Error($"Could not set Output: {ex}");
                Utils.exceptionLogger.logException(ex);
            }

            beamStabilization.StopOptimizations();
            
            // SoftFail marks the time between tries. SetWavelength lets this state through its
            // IsWorking check.
            State = WavelengthSetter.WavelengthSettingState.SoftFail;

            // A cancelled token ends the loop at once instead of using up the remaining tries.
            if (cancel.IsCancellationRequested)
                break;

            retry++;
        }

        ShutterSetterHelper.SetOutputShutters(false, Logger, OutputShutters, Topas);
        if (currentPPDivider.HasValue && outputBeamStabilizationSettings.SetDefaultPP)
            Topas.ServicesProvider.LaserService.SetPulsePickerDivider(currentPPDivider.Value);

        State = WavelengthSetter.WavelengthSettingState.Fail;
        LastSetOutputResult = singleTryResult;
        Initializing = false;

        return singleTryResult;
    }

    private async Task<SetOutputResult> SetWavelength(SetOutputInputs input,
        IReadOnlyDictionary<int, bool> shuttersState, int? finalPPDivider, string interactionToUse,
        bool hasOutputBeamStabilizer, OutputBeamStabilizationSettings outputBeamStabilizationSettings, BeamPositioning.Models.IBeamStabilization beamStabilization, CancellationToken cancellationToken)
    {
        // Recalculated with input.GDD for each try. A failed calculation returns before State
        // changes.
        var output = OutputHelpers.CalculateOutput(input, Topas, CompressorCalculator, interactionToUse, input.GDD);
        // SoftFail is the retry loop's own state between tries, not another setting at work.
        if ((IsWorking && State != WavelengthSetter.WavelengthSettingState.SoftFail) || output.Failed)
            return output;

        State = WavelengthSetter.WavelengthSettingState.Preparation;

        // When the GDD messages call for motor movement, fast tuning is turned off and the full
        // path with shutters and beam steering runs.
        if (GddHelpers.CheckGDDMessagesRequireMovement(output.GDDPosition, Topas, WavelengthSetterConfigurationFunc))
        {
            input.FastTuneGDD = false;
        }

        if (!input.FastTuneGDD)
        {
            // Not awaited, so the message runs alongside the setting; it appears only on the full
            // path.
            DialogHelper.ShowSettingOutputMessage(output.Wavelength, output.GDD, this, beamStabilization).ConfigureAwait(false);
        }

        State = WavelengthSetter.WavelengthSettingState.MovingMotorsToInitialPosition;

        // The full path closes all shutters before any motor moves, and marks external attenuators
        // as busy. Beam-steering motors go to their stored pre-positions only if closing did not
        // fail.
        if (!input.FastTuneGDD)
        {
            output = GddHelpers.CloseAllShutters(output, Logger, Topas, WavelengthSetterConfigurationFunc, OutputShutters);
            foreach (ExternalAttenuatorViewModel attenuator in ExternalAttenuators)
            {
                attenuator.OutputSettingIsInProgress = true;
            }

            if (!output.Failed)
            {
                BeamSetterHelper.MoveBeamSteeringMotorsToInitialPosition(output, BeamPrePosMap, beamStabilization, outputBeamStabilizationSettings);
            }
        }

        if (output.Failed)
            return output;

        SetWavelengthAndWaitResult setWLResult = null;

        var motorsOnTargetResult = false;
        try
        {
            // The GDD motor target is set before the wavelength call, and those motors are only
            // waited on after the wavelength step.
            if (output.WillSetGDD)
            {
                Logger.Information("Setting motors for GDD setting");
                MotorPositionSetter.SetMotorTargetPosition(output.GDDPosition, Topas, WavelengthSetterConfigurationFunc);
                
            }

            // On C3Pv2, XY motors move to their required positions before the wavelength is set,
            // and return in a later step, both only when fast tuning is off.
            if (SystemVersion == SystemVersion.C3Pv2)
            {
                if (!input.FastTuneGDD)
                {
                    Logger.Information("Setting C3Pv2 specific motors to required positions");
                    output = await C3Pv2MotorSetter.MoveXYMotorsToRequiredPositions(output, cancellationToken, Topas, WavelengthSetterConfigurationFunc);
                    if (output.Failed)
                        return output;
                }
            }

            if (output.WillSetWavelength)
            {
                Logger.Information("Setting wavelength");
                setWLResult = await Topas.OutputControlViewModel.SetWavelengthAndWaitTillCompletionAsync(
                    new WavelengthDataSingleInteraction
                    {
                        Wavelength = output.Wavelength,
                        Interaction = output.InteractionToUse
                    },
                    cancellationToken);
            }
            
            // With no GDD change to make, the motors count as on target, so the state check below
            // depends on the wavelength result alone.
            if(output.WillSetGDD)
            {
                Logger.Information("Waiting GDD motors to reach target");
                motorsOnTargetResult =
                    await MotorPositionSetter.WaitForMotorsOnTarget(output.GDDPosition, cancellationToken, Topas);
            }
            else
            {
                motorsOnTargetResult = true;
            }
        }
        catch (TaskCanceledException)
        {
            output.Fail("Cancelled");
            return output;
        }

        Logger.Information("Checking system state after setting wavelength");
        output = OutputHelpers.CheckStateAfterSettingWavelength(cancellationToken, output, motorsOnTargetResult, setWLResult);

        if (output.Failed)
            return output;

        // Sets the laser attenuator to maximum transmission when it differs from that by more than
        // 0.0001.
        if (LaserAttenuator != null && Math.Abs(LaserAttenuator.Attenuator.ActualTransmission - LaserAttenuator.Attenuator.MaxTransmissionPercent) > .0001)
        {
            LaserAttenuator.Attenuator.TargetTransmission = LaserAttenuator.Attenuator.MaxTransmissionPercent;
        }

        Logger.Information($@"Waiting until topas server to unlock shutters control");
        // Waits until shutter control is free. A shutter still held closed for safety fails the
        // try.
        await ShutterSetterHelper.WaitForShutterToOpen(Topas, cancellationToken);
        if (Topas.OutputControlViewModel.IsShutterTemporarilyClosedDueSafetyReasons)
        {
            output.Fail("Can't open shutter");
            return output;
        }

        // The attenuator percentage is saved before beam stabilisation raises it to 100, and is
        // restored on both the failure and success paths.
        var laserPower = Topas.LaserControlViewModel.FullState.AttenuatorPercentage;

        // Beam adjustment needs a stabiliser, stabilisation enabled and valid for this interaction
        // and wavelength, and the full (not fast-tune) path.
        if (hasOutputBeamStabilizer
            && BeamSetterHelper.IsBeamStabilizationEnabledAndValid(output.InteractionToUse, output.Wavelength, beamStabilization,
                outputBeamStabilizationSettings)
            && !input.FastTuneGDD)
        {
            Topas.ServicesProvider.LaserService.SetAttenuatorPercentage(100);

            await AdjustBeamAfterSettingWavelength(output, outputBeamStabilizationSettings, beamStabilization, cancellationToken);
        }

        if (hasOutputBeamStabilizer
            && BeamSetterHelper.IsBeamStabilizationEnabledAndValid(output.InteractionToUse, output.Wavelength, beamStabilization,
                outputBeamStabilizationSettings)
            && !input.FastTuneGDD)
        {

            // A 400 ms pause after adjustment before checking that the beam is stable; failure
            // here fails the try.
            await Task.Delay(400, cancellationToken);
            if (!await BeamSetterHelper.WaitForOutputBeamStabilization(output, beamStabilization, outputBeamStabilizationSettings, cancellationToken))
            {
                output.Fail("Output beam stabilization failed");
                Topas.ServicesProvider.LaserService.SetAttenuatorPercentage(laserPower);
                return output;
            }
        }
        

        Topas.ServicesProvider.LaserService.SetAttenuatorPercentage(laserPower);
        if (SystemVersion == SystemVersion.C3Pv2)
        {
            if (!input.FastTuneGDD)
            {
                output = await C3Pv2MotorSetter.ReturnXYMotorsToInitialPosition(output, cancellationToken, Topas, WavelengthSetterConfigurationFunc);
                
                if (output.Failed)
                    return output;
            }
        }

        foreach (ExternalAttenuatorViewModel attenuator in ExternalAttenuators)
        {
            attenuator.OutputSettingIsInProgress = false;
        }

        // Blocks the current thread for one second before the shutters are restored.
        Thread.Sleep(1000);
        HandleShuttersAfterSettingWavelength(input, shuttersState, finalPPDivider, output, outputBeamStabilizationSettings, beamStabilization);

        // Success is set only after shutters, the pulse picker and pre-positions are handled.
        State = WavelengthSetter.WavelengthSettingState.Success;

        return output;
    }

    /// <summary>
    /// Opens every shutter except the output, can set the pulse picker divider to 1, and runs up to
    /// four single optimisations. It stops early once one stabilises, and one more optimisation is
    /// always started after the loop.
    /// </summary>
    private async Task AdjustBeamAfterSettingWavelength(SetOutputResult output,
        OutputBeamStabilizationSettings outputBeamStabilizationSettings, BeamPositioning.Models.IBeamStabilization beamStabilization, CancellationToken cancellationToken)
    {
        ShutterSetterHelper.SetAllShuttersExceptOutput(true, Topas, WavelengthSetterConfigurationFunc, Logger, new SetOutputResult());
        Logger.Information(
            "Enabling all shutters except output. Setting laser pulse picker to 1 and initializing single output beam stabilization procedure.");

        if (outputBeamStabilizationSettings.SetDefaultPP)
            Topas.ServicesProvider.LaserService.SetPulsePickerDivider(1);
        await Task.Delay(1000, cancellationToken);
        State = WavelengthSetter.WavelengthSettingState.AdjustingOutputBeam;
        
        // Each of the four tries waits for stabilisation and pauses 1000 ms if it failed.
        // Cancellation throws out of the delays.
        for (var i = 1; i <= 4; i++)
        {
            Logger.Information($"Trying to stabilize beam, try {i} of 4");
            beamStabilization.StartOptimizeOnce();

            if (await BeamSetterHelper.WaitForOutputBeamStabilization(output, beamStabilization, outputBeamStabilizationSettings,
                    cancellationToken))
            {
                break;
            }

            await Task.Delay(1000, cancellationToken);
        }

        beamStabilization.StartOptimizeOnce();
    }

    /// <summary>
    /// Does nothing on the fast-tune path. Otherwise it restores the pulse picker divider, restores
    /// the shutters from the snapshot, and saves the current mirror positions as this output's
    /// pre-position.
    /// </summary>
    private void HandleShuttersAfterSettingWavelength(SetOutputInputs input,
        IReadOnlyDictionary<int, bool> indexToOpenDictionary, int? finalPPDivider, SetOutputResult output,
        OutputBeamStabilizationSettings outputBeamStabilizationSettings, BeamPositioning.Models.IBeamStabilization beamStabilization)
    {
        if (input.FastTuneGDD)
            return;

        if (WavelengthSetterConfigurationFunc().HasOutputShutter && finalPPDivider.HasValue && outputBeamStabilizationSettings != null && outputBeamStabilizationSettings.SetDefaultPP)
        {
            Logger.Information($"Setting PP divider to: {finalPPDivider.Value}");
            Topas.ServicesProvider.LaserService.SetPulsePickerDivider(finalPPDivider.Value);
        }
        // True only when none of the output shutters was open in the snapshot. For example, with
        // snapshot {1: open, 2: closed} and OutputShutters [2], no output shutter was open, so the
        // value is true.
        var newOutputShutterState = !indexToOpenDictionary.Where(indexToOpen => OutputShutters.Contains(indexToOpen.Key)).Any(x => x.Value);
        ShutterSetterHelper.RestoreShutterState(indexToOpenDictionary, Topas, this, newOutputShutterState);

        if (beamStabilization != null && outputBeamStabilizationSettings != null)
        {
            BeamSetterHelper.SaveCurrentBeamMirrorPositionsAsPrePosition(output, BeamPrePosMap, beamStabilization, outputBeamStabilizationSettings);
        }
    }

    /// <summary>
    /// Runs its work once. It stops any setting and writes the pre-position map to its file with an
    /// atomic write; write errors go to Trace and are not thrown.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposedValue)
        {
            return;
        }

        if (disposing)
        {
            // dispose managed state (managed objects)
            StopSetting(null);

            try
            {
                Utils.FileSystemHelpers.AtomicWriteAllText(ConfigurationFilePaths.BeamPositionPrePosFile,
                    JsonConvert.SerializeObject(BeamPrePosMap, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Trace.Write($" WavelengthSetter Dispose error: {ex}");
            }
        }

        _disposedValue = true;
    }

    public void Dispose()
    {

        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
