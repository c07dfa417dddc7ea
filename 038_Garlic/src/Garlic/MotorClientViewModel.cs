/*
 * Lets a user drive one motor client and edit its configuration. It moves, stops and homes the
 * motor, and keeps a pending target position in sync across steps, units and super units. It also
 * holds deep-cloned local copies of the motor's named positions and forbidden ranges; these are
 * checked for errors and pushed to the server on command. Setup wires it to a motor, loads step
 * size, display style and unit preference from per-motor user preferences, and subscribes to the
 * motor's events, so that changes on the motor replace the local copies and reload the pending
 * target. Forbidden ranges can also be generated from calibration: downloaded optical and
 * separation configurations give the spans this motor must reach, and these are widened by a
 * margin and cut out of a huge range to leave the forbidden gaps. A lazily built chart series
 * previews the super-units expression, and Dispose removes the handlers placed on the motor and on
 * GlobalStuff.Default.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Mint;
using Mint.Abstractions;
using Mint.Abstractions.Generic;
using Mint.OpticalSystem;
using Mint.Services;
using MoreLinq;
using Newtonsoft.Json;
using PostSharp.Patterns.Xaml;
using SciChart.Charting.Model.DataSeries;
using SciChart.Core.Extensions;
using SimpleMvvmToolkit;
using Utils;
// ReSharper disable ExplicitCallerInfoArgument
#pragma warning disable 618
namespace Garlic
{
    /// <summary>
    /// Commands declared with PostSharpCommand are bound to their methods by
    /// PostSharpCommandBinder.BindCommands, which the constructor calls last.
    /// </summary>
    [DependencyObjectInstanceAspect]
    [ApplicationInsightsHelper.ApplicationInsightsEvent]
    public class MotorClientViewModel : ViewModelBase<MotorClientViewModel>, IDisposable, IMotorClientViewModel
    {
        /// <summary>
        /// Token sent with the MotorFocused message when SetFocusOnControl cannot focus the control
        /// itself.
        /// </summary>
        public static string MotorFocusWayHotkey
        {
            get { return "MotorFocusWayHotkey"; }
        }

        public static string MotorFocusWayNonHotkey
        {
            get { return "MotorFocusWayNonHotkey"; }
        }

        /// <summary>
        /// Error flags recomputed by the local-collection handlers; each one feeds
        /// HasConfigurationErrors.
        /// </summary>
        private bool _hasForbiddenRangesErrors;
        private bool _hasNamedPositionsErrors;
        private Mint.MotorClient _motor;
        private IDeviceUserPreferencesProvider _userPreferencesProvider;
        /// <summary>
        /// Default step size, used until Setup loads SliderStepSize from the motor's preferences.
        /// </summary>
        private double _stepSizeValue = 250;
        //we have to store it here, because now there are two different motors, that use the same MotorPositionFinder, and their targets are different
        private double _maybeTargetPositionValue;
        /// <summary>
        /// The same pending target in units and in super units; the public setters keep all three
        /// values consistent.
        /// </summary>
        private double _maybeTargetPositionInUnitsValue;
        private double _maybeTargetPositionInSuperUnitsValue;
        private bool _hasMaybePositionForSteps;
        private bool _hasMaybePositionForUnits;
        private bool _hasMaybePositionForSuperUnits;
        private bool _isControlFocused;
        /// <summary>
        /// Editable deep clones of the motor's named positions and forbidden ranges. Edits stay
        /// here until the matching Send command pushes them to the server, and most changes in the
        /// motor's own collections overwrite them.
        /// </summary>
        public FullyObservableCollection<NamedMotorPosition> NamedPositionsLocal { get; }
        public FullyObservableCollection<ForbiddenMotorPositionRange> ForbiddenRangesLocal { get; }
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Adds device and motor identity to each telemetry event. The serial number and model come
        /// from the delegates stored by Setup, so Setup must have run first. Properties is a
        /// dictionary, so Add throws if one of these keys is already present.
        /// </summary>
        [ApplicationInsightsWeaver.ModifyTelemetry]
        private void ModifyTelemetryData(Microsoft.ApplicationInsights.DataContracts.EventTelemetry data)
        {
            data.Properties.Add("SN", GetSerialNumber());
            data.Properties.Add("Model", GetDeviceModel());
            data.Properties.Add("MotorIndex", Motor.Index.ToString());
            data.Properties.Add("MotorTitle", Motor.Title);
        }

        public bool HasForbiddenRangesErrors
        {
            get { return _hasForbiddenRangesErrors; }
            // Also notifies HasConfigurationErrors, because that property derives from this flag.
            private set {
                if (_hasForbiddenRangesErrors == value) {
                    return;
                }
                _hasForbiddenRangesErrors = value;
                OnPropertyChanged(nameof(HasConfigurationErrors));
                OnPropertyChanged(nameof(HasForbiddenRangesErrors));
            }
        }

        public bool HasNamedPositionsErrors
        {
            get { return _hasNamedPositionsErrors; }
            private set {
                if (_hasNamedPositionsErrors == value) {
                    return;
                }
                _hasNamedPositionsErrors = value;
                OnPropertyChanged(nameof(HasConfigurationErrors));
                OnPropertyChanged(nameof(HasNamedPositionsErrors));
            }
        }

        public bool HasConfigurationErrors => HasForbiddenRangesErrors || HasNamedPositionsErrors;

        /// <summary>
        /// Compares the global access level with the motor's required level. When Motor is null,
        /// the lifted comparison yields false, so the motor is shown disabled.
        /// </summary>
        public bool ShouldMotorBeEnabled => GlobalStuff.Default.AccessLevel >= Motor?.RequiredAccessLevel;

        /// <summary>
        /// Read-modify-write of this motor's stored preferences: fetches them by motor index,
        /// applies the change and saves the whole object back.
        /// </summary>
        private void ModifyMotorUserPreferences(Action<MotorUserPreferences> modify)
        {
            var motorPreferences = UserPreferencesProvider.GetMotorPreferences(Motor.Index);
            modify(motorPreferences);
            UserPreferencesProvider.SaveMotorPreferences(motorPreferences);
        }

        public MotorClient Motor
        {
            get { return _motor; }
            // CanSetFocus and ShouldMotorBeEnabled depend on the motor, so they are re-announced
            // when it changes.
            private set {
                if (Equals(_motor, value)) {
                    return;
                }
                _motor = value;
                OnPropertyChanged(nameof(ShouldMotorBeEnabled));
                OnPropertyChanged(nameof(CanSetFocus));
                OnPropertyChanged(nameof(Motor));
            }
        }

        private IDeviceUserPreferencesProvider UserPreferencesProvider
        {
            get { return _userPreferencesProvider; }
            set {
                if (Equals(_userPreferencesProvider, value)) {
                    return;
                }
                _userPreferencesProvider = value;
                OnPropertyChanged(nameof(UserPreferencesProvider));
            }
        }

        /// <summary>
        /// Backing property that Setup uses to load the stored step size without writing it back to
        /// preferences. It raises the notifications for StepSize and StepSizeTimesTen.
        /// </summary>
        private double _stepSize
        {
            get { return _stepSizeValue; }
            set {
                if (_stepSizeValue == value) {
                    return;
                }
                _stepSizeValue = value;
                OnPropertyChanged(nameof(StepSize));
                OnPropertyChanged(nameof(StepSizeTimesTen));
                OnPropertyChanged(nameof(_stepSize));
            }
        }

        public double StepSize
        {
            get { return _stepSize; }
            // Values below 1 are clamped to 1, and a real change is persisted as SliderStepSize.
            // Example: with StepSize at 1, setting 0.5 clamps to 1, finds no difference and saves
            // nothing. It still raises the notifications, so a bound input falls back to showing
            // 1.
            set {
                if (StepSize == value) {
                    return;
                }
                if (value < 1) {
                    value = 1;
                }
                // A difference below double.Epsilon counts as equal, so only a real change is
                // stored and saved.
                if (!(Math.Abs(_stepSize - value) < double.Epsilon)) {
                    _stepSize = value;
                    ModifyMotorUserPreferences(x => x.SliderStepSize = value);
                }
                OnPropertyChanged(nameof(StepSizeTimesTen));
                OnPropertyChanged(nameof(StepSize));
            }
        }

        /// <summary>
        /// Ten times the step size; for example, 250 gives 2500.
        /// </summary>
        public double StepSizeTimesTen => StepSize * 10;

        /// <summary>
        /// Raw setter of the step value. It does not touch the unit values;
        /// HandleTargetPositionChanged and the public setters decide which representations to
        /// update.
        /// </summary>
        private double _maybeTargetPosition
        {
            get { return _maybeTargetPositionValue; }
            set {
                if (_maybeTargetPositionValue == value) {
                    return;
                }
                _maybeTargetPositionValue = value;
                OnPropertyChanged(nameof(MaybeTargetPosition));
                OnPropertyChanged(nameof(_maybeTargetPosition));
            }
        }

        /// <summary>
        /// Editing the pending target in steps converts it to units, then units to super units,
        /// before storing the steps, so the three stay consistent. Nothing is sent to the motor
        /// here.
        /// </summary>
        public double MaybeTargetPosition
        {
            get { return _maybeTargetPosition; }
            set {
                if (MaybeTargetPosition == value) {
                    return;
                }
                _maybeTargetPositionInUnits = Motor.ConvertStepsToUnits(value);
                _maybeTargetPositionInSuperUnits = Motor.ConvertUnitsToSuperUnits(_maybeTargetPositionInUnits);
                _maybeTargetPosition = value;
                OnPropertyChanged(nameof(MaybeTargetPosition));
            }
        }

        private double _maybeTargetPositionInUnits
        {
            get { return _maybeTargetPositionInUnitsValue; }
            set {
                if (_maybeTargetPositionInUnitsValue == value) {
                    return;
                }
                _maybeTargetPositionInUnitsValue = value;
                OnPropertyChanged(nameof(MaybeTargetPositionInUnits));
                OnPropertyChanged(nameof(_maybeTargetPositionInUnits));
            }
        }

        /// <summary>
        /// Units are the hub: a unit value converts directly to both steps and super units.
        /// </summary>
        public double MaybeTargetPositionInUnits
        {
            get { return _maybeTargetPositionInUnits; }
            set {
                if (MaybeTargetPositionInUnits == value) {
                    return;
                }
                _maybeTargetPositionInSuperUnits = Motor.ConvertUnitsToSuperUnits(value);
                _maybeTargetPositionInUnits = value;
                _maybeTargetPosition = Motor.ConvertUnitsToSteps(value);
                OnPropertyChanged(nameof(MaybeTargetPositionInUnits));
            }
        }

        private double _maybeTargetPositionInSuperUnits
        {
            get { return _maybeTargetPositionInSuperUnitsValue; }
            set {
                if (_maybeTargetPositionInSuperUnitsValue == value) {
                    return;
                }
                _maybeTargetPositionInSuperUnitsValue = value;
                OnPropertyChanged(nameof(MaybeTargetPositionInSuperUnits));
                OnPropertyChanged(nameof(_maybeTargetPositionInSuperUnits));
            }
        }

        /// <summary>
        /// Super units are converted back to units first and then units to steps, the reverse of
        /// the chain used by the steps setter.
        /// </summary>
        public double MaybeTargetPositionInSuperUnits
        {
            get { return _maybeTargetPositionInSuperUnits; }
            set {
                if (MaybeTargetPositionInSuperUnits == value) {
                    return;
                }
                _maybeTargetPositionInSuperUnits = value;
                _maybeTargetPositionInUnits = Motor.ConvertSuperUnitsToUnits(value);
                _maybeTargetPosition = Motor.ConvertUnitsToSteps(_maybeTargetPositionInUnits);
                OnPropertyChanged(nameof(MaybeTargetPositionInSuperUnits));
            }
        }

        /// <summary>
        /// Flags exposed for the view; SetHasNoMaybePositions clears all three at once.
        /// </summary>
        [ApplicationInsightsWeaver.IgnoreTelemetry]
        public bool HasMaybePositionForSteps
        {
            get { return _hasMaybePositionForSteps; }
            set {
                if (_hasMaybePositionForSteps == value) {
                    return;
                }
                _hasMaybePositionForSteps = value;
                OnPropertyChanged(nameof(HasMaybePositionForSteps));
            }
        }

        [ApplicationInsightsWeaver.IgnoreTelemetry]
        public bool HasMaybePositionForUnits
        {
            get { return _hasMaybePositionForUnits; }
            set {
                if (_hasMaybePositionForUnits == value) {
                    return;
                }
                _hasMaybePositionForUnits = value;
                OnPropertyChanged(nameof(HasMaybePositionForUnits));
            }
        }

        [ApplicationInsightsWeaver.IgnoreTelemetry]
        public bool HasMaybePositionForSuperUnits
        {
            get { return _hasMaybePositionForSuperUnits; }
            set {
                if (_hasMaybePositionForSuperUnits == value) {
                    return;
                }
                _hasMaybePositionForSuperUnits = value;
                OnPropertyChanged(nameof(HasMaybePositionForSuperUnits));
            }
        }

        [ApplicationInsightsWeaver.IgnoreTelemetry]
        public void SetHasNoMaybePositions()
        {
            HasMaybePositionForSteps = false;
            HasMaybePositionForUnits = false;
            HasMaybePositionForSuperUnits = false;
        }

        [ApplicationInsightsWeaver.IgnoreTelemetry]
        public bool IsControlFocused
        {
            get { return _isControlFocused; }
            set {
                if (_isControlFocused == value) {
                    return;
                }
                _isControlFocused = value;
                OnPropertyChanged(nameof(IsControlFocused));
            }
        }

        /// <summary>
        /// If the motor is disabled or the plain view is not active, focus is delegated by
        /// broadcasting MotorFocused with this view model and the hotkey token. Otherwise the flag
        /// is raised for the bound control.
        /// </summary>
        [ApplicationInsightsWeaver.IgnoreTelemetry]
        public void SetFocusOnControl()
        {
            if (!CanSetFocus) {
                MessageBus.Default.Notify(MessageBusTokens.MotorFocused, this, new NotificationEventArgs(MotorFocusWayHotkey));
                return;
            }
            IsControlFocused = true;
        }

        [PostSharpCommand]
        public ICommand MoveMotorByStepSizeCommand { get; private set; }

        /// <summary>
        /// Moves relative to the current target by StepSize times the parsed multiplier, and the
        /// int cast truncates toward zero. Example: StepSize 250 and "-10" add -2500; StepSize 3
        /// and "0.5" give 1.5, which becomes 1. A multiplier that does not parse with the invariant
        /// culture does nothing.
        /// </summary>
        public void MoveMotorByStepSize(string multiplier)
        {
            if (double.TryParse(multiplier, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedMultiplier)) {
                Motor.TargetPositionByRelative += (int)(StepSize * parsedMultiplier);
            }
        }

        [PostSharpCommand(ExecuteMethod = nameof(StopMotor))]
        public ICommand StopMovingCommand { get; private set; }

        public void StopMotor()
        {
            Motor.StopMoving();
        }

        [PostSharpCommand]
        public ICommand StartHomingCommand { get; private set; }

        public void StartHoming()
        {
            Motor.StartHoming();
        }

        [PostSharpCommand]
        public ICommand StopHomingCommand { get; private set; }

        public void StopHoming()
        {
            Motor.StopHoming();
        }

        /// <summary>
        /// Opens the finder in a separate non-modal window. Its view model is disposed when the
        /// window closes, which releases the finder along with the window.
        /// </summary>
        [PostSharpCommand(ExecuteMethod = nameof(StopLaunchMotorPositionFinder))]
        public ICommand LaunchMotorPositionFinderCommand { get; private set; }

        public void StopLaunchMotorPositionFinder()
        {
            var viewModel = new MotorPositionFinder(Motor);
            var view = new MotorPositionFinderView() { DataContext = viewModel };
            var window = new SimpleMetroWindow(view) { Title = "Find position" };
            window.Closed += (sender, e) => {
                viewModel.Dispose();
            };
            window.Show();
            window.Activate();
        }

        [PostSharpCommand]
        public ICommand SendNamedPositionsToServerCommand { get; private set; }

        /// <summary>
        /// Entries with a duplicate Name are dropped before sending, keeping the first entry of
        /// each name. The local list is rebuilt only when something was removed; the Clear and Add
        /// calls raise CollectionChanged, which recomputes HasNamedPositionsErrors.
        /// </summary>
        public void SendNamedPositionsToServer()
        {
            var tempList = NamedPositionsLocal
                .DistinctBy(x => x.Name)
                .ToList();
            if (tempList.Count != NamedPositionsLocal.Count) {
                NamedPositionsLocal.Clear();
                foreach (var item in tempList) {
                    NamedPositionsLocal.Add(item);
                }
            }
            Motor.SendNamedPositionsToServer(NamedPositionsLocal);
        }

        [PostSharpCommand]
        public ICommand SendForbiddenRangesToServerCommand { get; private set; }

        /// <summary>
        /// Same de-duplication as for named positions, except that two ranges count as duplicates
        /// when their ToString text matches.
        /// </summary>
        public void SendForbiddenRangesToServer()
        {
            var tempList = ForbiddenRangesLocal
                .DistinctBy(x => x.ToString())
                .ToList();
            if (tempList.Count != ForbiddenRangesLocal.Count) {
                ForbiddenRangesLocal.Clear();
                foreach (var item in tempList) {
                    ForbiddenRangesLocal.Add(item);
                }
            }
            Motor.SendForbiddenRangesToServer(ForbiddenRangesLocal);
        }

        [PostSharpCommand]
        public ICommand SetForbiddenRangesFromCalibrationCommand { get; private set; }

        /// <summary>
        /// Command entry point that awaits SetForbiddenRangesFromCalibrationTask.
        /// </summary>
        private async void SetForbiddenRangesFromCalibration()
        {
            await SetForbiddenRangesFromCalibrationTask();
        }

        /// <summary>
        /// When the calculation yields no range, the local list and server state are left as they
        /// are. Otherwise the local list is replaced. Each empty, infinite or NaN-bounded range
        /// shows an awaited error dialog and is skipped, and every other range is added enabled.
        /// The result is sent even if ranges were skipped, including when none remain.
        /// </summary>
        public async Task SetForbiddenRangesFromCalibrationTask()
        {
            var calculatedNamedPositionsForInteractions = GetWavelengthCalculationResultsByInteraction();
            var forbiddenRanges = CalculateForbbidenRanges(calculatedNamedPositionsForInteractions);
            if (!forbiddenRanges.Any()) {
                return;
            }
            ForbiddenRangesLocal.Clear();
            foreach (var range in forbiddenRanges) {
                if (range.IsEmpty || range.IsInfinite || range.From.IsNaN() || range.To.IsNaN()) {
                    await new WhoShowsDialogResolver().ResolveDialogShower()
                        .ShowErrorAsync($"Can't calculate forbidden ranges for Motor {Motor.Index} {Motor.Title}. Please check your calibration data");
                    continue;
                }
                ForbiddenRangesLocal.Add(new ForbiddenMotorPositionRange() { IsEnabled = true, From = range.From, To = range.To });
            }
            SendForbiddenRangesToServer();
        }

        /// <summary>
        /// Downloads all optical configurations and maps each motor index to that motor's named
        /// positions; ToDictionary throws if two motors share an index. Each configuration adds its
        /// sweep lists for this motor.
        /// </summary>
        private List<List<WavelengthCalculationResult>> GetWavelengthCalculationResultsByInteraction()
        {
            var result = new List<List<WavelengthCalculationResult>>();
            var allOpticalConfigs = RestClientUtils.TryDownloadJsonAsStreamAndDeserialize<List<OpticalDevicesConfiguration>>(Services.OpticalConfigurationService.AvailableConfigurations);
            var namedMotorPositions = Services.MotorsService.GetAllProperties().Motors.ToDictionary(d => d.Index, d => d.NamedPositions.ToList());
            foreach (var opticalConfig in allOpticalConfigs) {
                var calcResults = CalculateOutputsWihtoutMint(opticalConfig, namedMotorPositions, Motor.Index);
                result.AddRange(calcResults);
            }
            return result;
        }

        /// <summary>
        /// For every expanded interaction, the normal sweeps come first and the background sweeps
        /// after. Each inner list holds the successful results of one sampled sub-range.
        /// </summary>
        private static List<List<WavelengthCalculationResult>> CalculateOutputsWihtoutMint(OpticalDevicesConfiguration opticalConfig, Dictionary<int, List<NamedMotorPosition>> namedMotorPositions, int motorIndex)
        {
            var baseInteractions = GrandTopasLogic.CalculateAllExpandedInteractions(opticalConfig.AllInteractions);
            var results = baseInteractions.SelectMany(d => GetWavelengthCalculationResultsForInteraction(d, opticalConfig, namedMotorPositions, motorIndex, false)).ToList();
            var backgroundResults = baseInteractions.SelectMany(d => GetWavelengthCalculationResultsForInteraction(d, opticalConfig, namedMotorPositions, motorIndex, true)).ToList();
            var all = new List<List<WavelengthCalculationResult>>();
            all.AddRange(results);
            all.AddRange(backgroundResults);
            return all;
        }

        /// <summary>
        /// Forbidden ranges are the complement of the allowed ones. Allowed spans come from the
        /// calibration sweeps (min to max of this motor's positions, in units), named positions as
        /// single points in units, separation-curve outputs, and neutral positions. Non-empty spans
        /// are widened by the margin on both sides and subtracted from (-1e100, 1e100), and the
        /// remaining pieces are sorted by From. Example: margin 0.5 turns allowed [10, 20] into
        /// [9.5, 20.5]. With no non-empty allowed span, an empty list is returned and the caller
        /// keeps its current ranges.
        /// </summary>
        private List<DoubleRange> CalculateForbbidenRanges(IEnumerable<List<WavelengthCalculationResult>> calcResultsByCurve)
        {
            var everything = new DoubleRange(-1e+100, 1e+100);
            // The margin is never below 1e-10, so a single-point allowed range still gets a
            // non-zero width.
            var margin = Math.Max(1e-10, Motor.ForbiddenRangesGeneratorMargin);
            // Named positions are converted from steps to units. Their values are also passed to
            // each sweep, so sweep points equal to a named position don't stretch that sweep's
            // span.
            var namedPositionsRanges = Motor.NamedPositions.Select(d => Motor.ConvertStepsToUnits(d.Position)).Select(d => new DoubleRange(d, d)).ToList();
            var allowedRangesFromResults = calcResultsByCurve
                .Select(d => GetMotorPositionRangeFromInteraction(d, namedPositionsRanges.Select(s => s.From).ToList()))
                .Where(d => !d.IsEmpty).ToList();
            var allowedRangesFromSeparationConfiguration = CalculateAllowedRangesFromSeparationConfiguration();
            var allowedRangesFromDefaultPositions = CalculateAllowedRangesFromDefaultPositions();

            var allowedRanges = new List<DoubleRange>();
            allowedRanges.AddRange(allowedRangesFromResults);
            allowedRanges.AddRange(namedPositionsRanges);
            allowedRanges.AddRange(allowedRangesFromSeparationConfiguration);
            allowedRanges.AddRange(allowedRangesFromDefaultPositions);
            if (!allowedRanges.Any(d => !d.IsEmpty)) {
                return new List<DoubleRange>();
            }
            allowedRanges = allowedRanges.Where(d => !d.IsEmpty).Select(d => new DoubleRange(d.From - margin, d.To + margin)).ToList();
            return everything.SubstractMultipleRanges(allowedRanges).OrderBy(d => d.From).Where(d => !d.IsEmpty).ToList();
        }

        /// <summary>
        /// Collects the output points of this motor's curves from every downloaded separation
        /// configuration.
        /// </summary>
        private List<DoubleRange> CalculateAllowedRangesFromSeparationConfiguration()
        {
            var allowedRanges = new List<DoubleRange>();
            var allSeparationConfigs = RestClientUtils.TryDownloadJsonAsStreamAndDeserialize<List<SeparationDevicesConfiguration>>(Services.SeparationConfigurationService.AvailableConfigurations);
            foreach (var separationConfig in allSeparationConfigs) {
                allowedRanges.AddRange(CalculateAllowedRangesFromSeparationConfiguration(separationConfig));
            }
            return allowedRanges;
        }

        /// <summary>
        /// Points that resolve their value through a named position are skipped. The rest are
        /// converted from steps to units without a range check and used as single-point ranges.
        /// </summary>
        private List<DoubleRange> CalculateAllowedRangesFromSeparationConfiguration(SeparationDevicesConfiguration separationConfig)
        {
            return separationConfig
                .AllMotorCurves.Where(d => d.Index == Motor.Index).SelectMany(d => d.Points).Where(d => !d.UseNamedPositionToResolveValue).ToList()
                .Select(d => Motor.ConvertStepsToUnitsNoRangeCheck(d.Output)).ToList()
                .Select(d => new DoubleRange(d, d)).ToList();
        }

        /// <summary>
        /// Collects this motor's neutral positions from every downloaded optical configuration.
        /// </summary>
        private List<DoubleRange> CalculateAllowedRangesFromDefaultPositions()
        {
            var allowedRanges = new List<DoubleRange>();
            var allOpticalConfigs = RestClientUtils.TryDownloadJsonAsStreamAndDeserialize<List<OpticalDevicesConfiguration>>(Services.OpticalConfigurationService.AvailableConfigurations);
            foreach (var opticalConfig in allOpticalConfigs) {
                allowedRanges.AddRange(CalculateAllowedRangesFromDefaultPositions(opticalConfig));
            }
            return allowedRanges;
        }

        /// <summary>
        /// Neutral positions that resolve through a named position are skipped. The rest become
        /// single-point ranges using Position as stored, with no step-to-unit conversion.
        /// </summary>
        private List<DoubleRange> CalculateAllowedRangesFromDefaultPositions(OpticalDevicesConfiguration opticalConfig)
        {
            return opticalConfig
                .OpticalDevices.SelectMany(d => d.NeutralPositions).Where(d => d.MotorIndex == Motor.Index && !d.UseNamedPositionToResolveValue).ToList()
                .Select(d => new DoubleRange(d.Position, d.Position)).ToList();
        }

        /// <summary>
        /// Reduces one sweep to the span of this motor's positions. Results without this motor are
        /// ignored, step values are converted to units, and duplicates, NaN and values matching a
        /// named position (IsEqualTo) are dropped. Example: 3.0, 5.0, NaN, 4.0 with a named
        /// position at 5.0 give [3.0, 4.0]. If nothing is left, DoubleRange.EmptyRange is returned
        /// and the caller filters it out.
        /// </summary>
        private DoubleRange GetMotorPositionRangeFromInteraction(List<WavelengthCalculationResult> interactionResults, List<double> namedPositions)
        {
            var positions = interactionResults
                .Where(d => d.MotorPositions.ContainsKey(Motor.Index))
                .Select(d => d.MotorPositions[Motor.Index])
                .Select(d => d.IsPositionInSteps ? Motor.ConvertStepsToUnits(d.Position) : d.Position)
                .Distinct()
                .OrderBy(d => d)
                .Where(d => !double.IsNaN(d))
                .Where(d => !namedPositions.Any(s => s.IsEqualTo(d)))
                .ToList();
            if (!positions.Any()) {
                return DoubleRange.EmptyRange;
            }
            return new DoubleRange(positions.Min(), positions.Max());
        }

        /// <summary>
        /// Splits the interaction's output range at breakpoints and samples each piece. Breakpoints
        /// are the output-range ends plus curve-point inputs lying less than 0.0011 above the
        /// previous input, taken from all motor curves of the base interaction. Returns nothing for
        /// an empty output range, for a background pass the interaction can't measure, or when a
        /// base interaction exists but has no curve for this motor. If no base interaction is
        /// found, the whole output range is swept.
        /// </summary>
        private static List<List<WavelengthCalculationResult>> GetWavelengthCalculationResultsForInteraction(BasicInteractionInfo interaction, OpticalDevicesConfiguration opticalConfig, Dictionary<int, List<NamedMotorPosition>> namedMotorPositions, int motorIndex, bool background)
        {
            var results = new List<List<WavelengthCalculationResult>>();
            var stepsPerCurve = 20;
            if (interaction.OutputRange.IsEmpty || (background && !interaction.CanMeasureBackground)) {
                return new List<List<WavelengthCalculationResult>>();
            }
            var curve = opticalConfig.AllInteractions.FirstOrDefault(d => d.Type == interaction.BaseType);
            var calcPositions = new List<double>();
            if (curve != null) {
                if (!curve.MotorPositionCurves.Any(d => d.MotorIndex == motorIndex)) {
                    return new List<List<WavelengthCalculationResult>>();
                }
                foreach (var motorCurve in curve.MotorPositionCurves) {
                    var tempCalcPositions = motorCurve.Points.OrderBy(d => d.Input).Select(d => d.Input).ToList();
                    // Pairs each sorted input with the next one and keeps the second of any pair
                    // closer than 0.0011. Example: inputs 500, 600 and 600.0005 keep only
                    // 600.0005.
                    var suspicPositions = tempCalcPositions.Zip(tempCalcPositions.Skip(1), (_first, _second) => Tuple.Create(_second, _second - _first < 0.0011))
                                                           .Where(d => d.Item2).Select(d => d.Item1).ToList();
                    calcPositions.AddRange(suspicPositions);
                }
            }
            calcPositions.Add(interaction.OutputRange.From);
            calcPositions.Add(interaction.OutputRange.To);
            calcPositions = calcPositions.Distinct().OrderBy(d => d).ToList();
            // Each piece runs from one breakpoint to 0.002 before the next and is sampled at 20
            // equal steps plus its end, 21 points in all. Example: breakpoints 500 and 600 give
            // [500, 599.998], step 4.9999, and points 500, 504.9999, ..., 594.9981 and 599.998.
            // Failed calculations are dropped, so a piece can yield an empty list.
            foreach (var everything in calcPositions.Zip(calcPositions.Skip(1), (_first, _second) => new DoubleRange(_first, _second - 0.002)).ToList()) {
                var step = everything.Diff / stepsPerCurve;
                var positions = Enumerable.Range(0, stepsPerCurve).Select(d => everything.From + step * d).ToList();
                positions.Add(everything.To);
                var calcResultsByCurve = positions.Select(d => GrandTopasLogic.CalculateEverything(opticalConfig, new SeparationDevicesConfiguration(), namedMotorPositions, interaction.Type, d, true, background)).ToList();
                calcResultsByCurve = calcResultsByCurve.Where(d => d.IsSuccess).ToList();
                results.Add(calcResultsByCurve);
            }
            return results;
        }

        [PostSharpCommand]
        public ICommand SetAffixToMakeCurrentPosZeroCommand { get; private set; }

        /// <summary>
        /// Subtracts the current target in units from the affix, then formats the result with
        /// ToNiceString(5, false) and parses it back with the invariant culture, so the stored
        /// affix is the formatted value. Example: affix 2 and target 10.5 give -8.5.
        /// </summary>
        public void SetAffixToMakeCurrentPosZero()
        {
            Motor.Affix = double.Parse((Motor.Affix - Motor.TargetPositionInUnits).ToNiceString(5, false), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Re-announces ShouldMotorBeEnabled when the global access level changes; other global
        /// properties are ignored.
        /// </summary>
        private void Default_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GlobalStuff.AccessLevel)) {
                OnPropertyChanged(nameof(ShouldMotorBeEnabled));
            }
        }
#region Preview

        /// <summary>
        /// Created in Setup and replaced in HandleSuperUnitsCalculatorParamsChanged; the series is
        /// computed only on the first read of SuperUnitsPreviewDataSeries.
        /// </summary>
        private Lazy<XyDataSeries<double, double>> _LazySuperUnitsPreviewDataSeries;

        public XyDataSeries<double, double> SuperUnitsPreviewDataSeries => _LazySuperUnitsPreviewDataSeries.Value;

        /// <summary>
        /// Samples 128 points across the overlap of the motor's unit limits and the calculator's
        /// valid units range. Each x is start + width / 128 * i, so the last sample falls one step
        /// short of the upper end. Example: start 0 and width 256 give x = 0, 2, ..., 254.
        /// </summary>
        private XyDataSeries<double, double> RecalculateSuperUnitsPreview()
        {
            var start = Math.Max(Motor.MinimalPositionInUnits, Motor.SuperUnitsCalculator.ValidUnitsRange.From);
            var width = Math.Abs(Math.Min(Motor.MaximalPositionInUnits, Motor.SuperUnitsCalculator.ValidUnitsRange.To) - start);
            const int steps = 128;
            var superUnitsY = new double[steps];
            var superUnitsX = new double[steps];
            for (int i = 0; i < steps; i++) {
                var x = start + (width / steps) * i;
                var y = Motor.SuperUnitsCalculator.CalculatePositionInSuperUnits(x);
                superUnitsX[i] = x;
                superUnitsY[i] = y;
            }
            var superUnitsPreviewDataSeries = new XyDataSeries<double, double>();
            superUnitsPreviewDataSeries.Append(superUnitsX, superUnitsY);
            return superUnitsPreviewDataSeries;
        }

        /// <summary>
        /// Parameters are always sent to the server. The preview is rebuilt only if it was already
        /// built and needToRedraw is set; an unbuilt preview will use the current parameters on its
        /// first read. Replacing the Lazy and raising SuperUnitsPreviewDataSeries makes the view
        /// fetch the new series.
        /// </summary>
        private void HandleSuperUnitsCalculatorParamsChanged(bool needToRedraw)
        {
            Motor.SendSuperUnitsCalculatorParametersToServer();
            if (_LazySuperUnitsPreviewDataSeries.IsValueCreated && needToRedraw) {
                _LazySuperUnitsPreviewDataSeries = new Lazy<XyDataSeries<double, double>>(() => RecalculateSuperUnitsPreview());
                OnPropertyChanged(nameof(SuperUnitsPreviewDataSeries));
            }
        }
#endregion

        /// <summary>
        /// Order matters here. The local collections must exist before Setup clears and fills them,
        /// and Services must be set before the delegates that read it are called. Commands are
        /// bound last, after the motor is in place.
        /// </summary>
        public MotorClientViewModel(MotorClient motor, ServicesProvider servicesProvider, IDeviceUserPreferencesProvider userPreferencesProvider)
        {
            NamedPositionsLocal = new FullyObservableCollection<NamedMotorPosition>();
            ForbiddenRangesLocal = new FullyObservableCollection<ForbiddenMotorPositionRange>();
            GlobalStuff.Default.PropertyChanged += Default_PropertyChanged;
            Services = servicesProvider;
            Setup(motor, userPreferencesProvider, () => Services.SerialNumber, () => Services.DeviceModel);
            PostSharpCommandBinder.BindCommands(this);
        }

        /// <summary>
        /// Can be called again to switch motors; the handlers on the previous motor are removed
        /// first. Preferences are loaded into backing properties, so loading does not save them
        /// back. Local copies are deep clones, so edits don't reach the motor's objects until sent,
        /// and the motor's collection events are hooked only after the copies are filled. The
        /// preview Lazy is then reset, and the display style and pending target are taken from the
        /// new motor.
        /// </summary>
        internal void Setup(MotorClient motor, IDeviceUserPreferencesProvider userPreferencesProvider, Func<string> getSerialNumber, Func<string> getDeviceModel)
        {
            GetSerialNumber = getSerialNumber;
            GetDeviceModel = getDeviceModel;
            if (Motor != null) {
                Motor.PropertyChanged -= HandleMotorClientPropertyChangedEvent;
                Motor.SuperUnitsCalculator.PropertyChanged -= SuperUnitsCalculator_PropertyChanged;
                Motor.SuperUnitsCalculator.ValidUnitsRange.PropertyChanged -= ValidUnitsRange_PropertyChanged;
                Motor.NamedPositions.CollectionChanged -= NamedPositions_CollectionChanged;
                Motor.ForbiddenRanges.CollectionChanged -= ForbiddenRanges_CollectionChanged;
                Motor.ForbiddenRanges.ItemPropertyChanged -= ForbiddenRanges_ItemPropertyChanged;
            }
            Motor = motor;
            UserPreferencesProvider = userPreferencesProvider;
            var motorPreferences = UserPreferencesProvider.GetMotorPreferences(Motor.Index);
            _stepSize = motorPreferences.SliderStepSize;
            _PreferSuperUnitsOverUnits = motorPreferences.PreferSuperUnitsOverUnits;
            Motor.PropertyChanged += HandleMotorClientPropertyChangedEvent;
            Motor.SuperUnitsCalculator.PropertyChanged += SuperUnitsCalculator_PropertyChanged;
            Motor.SuperUnitsCalculator.ValidUnitsRange.PropertyChanged += ValidUnitsRange_PropertyChanged;
            NamedPositionsLocal.CollectionChanged += NamedPositionsLocal_CollectionChanged;
            ForbiddenRangesLocal.CollectionChanged += ForbiddenRangesLocal_CollectionChanged;
            ForbiddenRangesLocal.ItemPropertyChanged += ForbiddenRangesLocal_CollectionChanged;
            NamedPositionsLocal.ItemPropertyChanged += NamedPositionsLocal_CollectionChanged;
            NamedPositionsLocal.Clear();
            ForbiddenRangesLocal.Clear();
            NamedPositionsLocal.AddRange(Motor.NamedPositions.Select(x => x.DeepClone()));
            ForbiddenRangesLocal.AddRange(Motor.ForbiddenRanges.Select(x => x.DeepCloneUsingJsonSerialization()));
            Motor.NamedPositions.CollectionChanged += NamedPositions_CollectionChanged;
            Motor.ForbiddenRanges.CollectionChanged += ForbiddenRanges_CollectionChanged;
            Motor.ForbiddenRanges.ItemPropertyChanged += ForbiddenRanges_ItemPropertyChanged;
            _LazySuperUnitsPreviewDataSeries = new Lazy<XyDataSeries<double, double>>(() => RecalculateSuperUnitsPreview());
            SetShowAs();
            HandleTargetPositionChanged();
        }

        /// <summary>
        /// Named positions are in error when any position exceeds the motor's MaximalPosition; no
        /// lower bound is checked. This handler runs on both collection and item changes.
        /// </summary>
        private void NamedPositionsLocal_CollectionChanged(object sender, EventArgs e)
        {
            HasNamedPositionsErrors = NamedPositionsLocal.Any(x => x.Position > Motor.MaximalPosition);
        }

        /// <summary>
        /// Forbidden ranges are in error when any local range reports IsValid as false.
        /// </summary>
        private void ForbiddenRangesLocal_CollectionChanged(object sender, EventArgs e)
        {
            HasForbiddenRangesErrors = ForbiddenRangesLocal.Any(x => !x.IsValid);
        }

        /// <summary>
        /// Rebuilds the offered display styles and picks the current one from preferences,
        /// resolving DecideYourself by the number of named positions. The choice goes to the
        /// backing property, so it is not saved as a preference. Named-position styles are offered
        /// only when the motor has at least one named position. ShowMotorAsPossibleVariants is a
        /// plain List, so its Clear and Add raise no change notification.
        /// </summary>
        private void SetShowAs()
        {
            ShowMotorAsPossibleVariants.Clear();
            var showAsPreferences = UserPreferencesProvider.GetMotorPreferences(Motor.Index).ShowMotorAs;
            var numberOfNamedPositions = Motor.NamedPositions.Count;
            if (showAsPreferences == ShowMotorAsEnum.DecideYourself) {
                showAsPreferences = DeceideDefaultViewForMotor(numberOfNamedPositions);
            }
            _ShowMotorAsTyped = showAsPreferences;
            ShowMotorAsPossibleVariants.Add(ShowMotorAsEnum.Default);
            if (numberOfNamedPositions > 0) {
                ShowMotorAsPossibleVariants.Add(ShowMotorAsEnum.NamedPositionsToggleButtons);
                ShowMotorAsPossibleVariants.Add(ShowMotorAsEnum.NamedPositionsComboBox);
            }
        }

        /// <summary>
        /// Zero or fewer named positions give the plain view, 1 to 4 give toggle buttons, and 5 or
        /// more give a combo box. For example, 3 gives toggle buttons and 7 gives a combo box.
        /// </summary>
        private ShowMotorAsEnum DeceideDefaultViewForMotor(int numberOfNamedPositions)
        {
            if (numberOfNamedPositions <= 0) {
                return ShowMotorAsEnum.Default;
            }
            if (numberOfNamedPositions <= 4) {
                return ShowMotorAsEnum.NamedPositionsToggleButtons;
            }
            return ShowMotorAsEnum.NamedPositionsComboBox;
        }

        /// <summary>
        /// The motor's list changed, so unsent local edits are replaced by fresh clones and the
        /// pending target is reloaded. The display style is chosen again because it depends on the
        /// count.
        /// </summary>
        private void NamedPositions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            NamedPositionsLocal.Clear();
            NamedPositionsLocal.AddRange(Motor.NamedPositions.Select(x => x.DeepClone()).ToList());
            HandleTargetPositionChanged();
            SetShowAs();
        }

        /// <summary>
        /// Replaces the local forbidden ranges with fresh clones of the motor's list.
        /// </summary>
        private void ForbiddenRanges_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ForbiddenRangesLocal.Clear();
            ForbiddenRangesLocal.AddRange(Motor.ForbiddenRanges.Select(x => x.DeepCloneUsingJsonSerialization()).ToList());
        }

        /// <summary>
        /// If the changed item in the motor's list is now invalid, the local list is kept and only
        /// the error flag is recomputed from it. Otherwise, including an index outside the motor's
        /// list, the local list is reloaded from the motor.
        /// </summary>
        private void ForbiddenRanges_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            if (Motor.ForbiddenRanges.Count > e.CollectionIndex && !Motor.ForbiddenRanges[e.CollectionIndex].IsValid) {
                HasForbiddenRangesErrors = ForbiddenRangesLocal.Any(x => !x.IsValid);
                return;
            }
            ForbiddenRangesLocal.Clear();
            ForbiddenRangesLocal.AddRange(Motor.ForbiddenRanges.Select(x => x.DeepCloneUsingJsonSerialization()).ToList());
        }

        /// <summary>
        /// While the motor is transferring super-units info, changes are neither sent back nor
        /// redrawn.
        /// </summary>
        private void ValidUnitsRange_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Motor.IsTransferingSuperUnitsInfo) {
                return;
            }
            HandleSuperUnitsCalculatorParamsChanged(true);
        }

        /// <summary>
        /// Only these four properties are handled. UnitName is sent to the server without a preview
        /// redraw; the other three also redraw it.
        /// </summary>
        private void SuperUnitsCalculator_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Motor.IsTransferingSuperUnitsInfo) {
                return;
            }
            switch (e.PropertyName) {
                case "Expression":
                case "ParserType":
                case "ValidUnitsRange":
                case "UnitName":
                    HandleSuperUnitsCalculatorParamsChanged(e.PropertyName != "UnitName");
                    break;
            }
        }

        /// <summary>
        /// Removes the handlers on GlobalStuff.Default and on the current motor, after which the
        /// view model no longer follows the motor.
        /// </summary>
        public void Dispose()
        {
            GlobalStuff.Default.PropertyChanged -= Default_PropertyChanged;
            Motor.PropertyChanged -= HandleMotorClientPropertyChangedEvent;
            Motor.SuperUnitsCalculator.PropertyChanged -= SuperUnitsCalculator_PropertyChanged;
            Motor.SuperUnitsCalculator.ValidUnitsRange.PropertyChanged -= ValidUnitsRange_PropertyChanged;
            Motor.NamedPositions.CollectionChanged -= NamedPositions_CollectionChanged;
            Motor.ForbiddenRanges.CollectionChanged -= ForbiddenRanges_CollectionChanged;
            Motor.ForbiddenRanges.ItemPropertyChanged -= ForbiddenRanges_ItemPropertyChanged;
        }

        /// <summary>
        /// Overwrites the pending target in all three representations with the motor's current
        /// target, discarding any value typed but not applied. It writes the backing properties, so
        /// no conversion runs.
        /// </summary>
        private void HandleTargetPositionChanged()
        {
            _maybeTargetPositionInUnits = Motor.TargetPositionInUnits;
            _maybeTargetPosition = Motor.TargetPosition;
            _maybeTargetPositionInSuperUnits = Motor.TargetPositionInSuperUnits;
        }

        /// <summary>
        /// Only target-position changes are handled; any of the three names reloads all three
        /// pending values.
        /// </summary>
        private void HandleMotorClientPropertyChangedEvent(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName) {
                case nameof(MotorClient.TargetPosition):
                case nameof(MotorClient.TargetPositionInUnits):
                case nameof(MotorClient.TargetPositionInSuperUnits):
                    HandleTargetPositionChanged();
                    break;
            }
        }

        #region Show motor as

        /// <summary>
        /// The ways of showing a motor compared with ShowMotorAsTyped: NONE is the plain view,
        /// which shows no named positions.
        /// </summary>
        public static class NamedMotorPositionShowStyle
        {
            public const ShowMotorAsEnum NONE = ShowMotorAsEnum.Default;
        }

        private ShowMotorAsEnum _showMotorAsTypedValue;

        /// <summary>
        /// Backing property that SetShowAs writes, so its choice is not saved. It also re-announces
        /// CanSetFocus and ShowMotorAs, which derive from it.
        /// </summary>
        private ShowMotorAsEnum _ShowMotorAsTyped
        {
            get { return _showMotorAsTypedValue; }
            set {
                if (_showMotorAsTypedValue == value) {
                    return;
                }
                _showMotorAsTypedValue = value;
                OnPropertyChanged(nameof(ShowMotorAsTyped));
                OnPropertyChanged(nameof(CanSetFocus));
                OnPropertyChanged(nameof(ShowMotorAs));
                OnPropertyChanged(nameof(_ShowMotorAsTyped));
            }
        }

        /// <summary>
        /// The user's choice of display style; a change is saved as this motor's ShowMotorAs
        /// preference.
        /// </summary>
        public ShowMotorAsEnum ShowMotorAsTyped
        {
            get { return _ShowMotorAsTyped; }
            set {
                if (ShowMotorAsTyped == value) {
                    return;
                }
                if (_ShowMotorAsTyped != value) {
                    _ShowMotorAsTyped = value;
                    ModifyMotorUserPreferences(x => x.ShowMotorAs = value);
                }
                OnPropertyChanged(nameof(CanSetFocus));
                OnPropertyChanged(nameof(ShowMotorAs));
                OnPropertyChanged(nameof(ShowMotorAsTyped));
            }
        }

        /// <summary>
        /// Focus can be set only in the plain view of an enabled motor; otherwise SetFocusOnControl
        /// sends a MotorFocused message instead.
        /// </summary>
        public bool CanSetFocus => ShouldMotorBeEnabled && ShowMotorAsTyped == ShowMotorAsEnum.Default;

        /// <summary>
        /// Integer form of ShowMotorAsTyped for bindings.
        /// </summary>
        public int ShowMotorAs => (int)ShowMotorAsTyped;

        /// <summary>
        /// Holds only the plain view until SetShowAs rebuilds it.
        /// </summary>
        public List<ShowMotorAsEnum> ShowMotorAsPossibleVariants { get; private set; } = new List<ShowMotorAsEnum>() { ShowMotorAsEnum.Default };
#endregion

        #region Prefer super units over units

        private bool _preferSuperUnitsOverUnitsValue;

        /// <summary>
        /// Backing property that Setup loads from the stored preference without saving it back.
        /// </summary>
        private bool _PreferSuperUnitsOverUnits
        {
            get { return _preferSuperUnitsOverUnitsValue; }
            set {
                if (_preferSuperUnitsOverUnitsValue == value) {
                    return;
                }
                _preferSuperUnitsOverUnitsValue = value;
                OnPropertyChanged(nameof(PreferSuperUnitsOverUnits));
                OnPropertyChanged(nameof(_PreferSuperUnitsOverUnits));
            }
        }

        /// <summary>
        /// User toggle, saved as this motor's PreferSuperUnitsOverUnits preference.
        /// </summary>
        public bool PreferSuperUnitsOverUnits
        {
            get { return _PreferSuperUnitsOverUnits; }
            set {
                if (PreferSuperUnitsOverUnits == value) {
                    return;
                }
                _PreferSuperUnitsOverUnits = value;
                ModifyMotorUserPreferences(x => x.PreferSuperUnitsOverUnits = value);
                OnPropertyChanged(nameof(PreferSuperUnitsOverUnits));
            }
        }
        #endregion

        #region SerialNumber

        /// <summary>
        /// Delegates supplied by Setup. The constructor passes lambdas that read the serial number
        /// and model from Services on each call, so telemetry gets the values current at that
        /// moment.
        /// </summary>
        private Func<string> _getSerialNumber;

        private Func<string> GetSerialNumber
        {
            get { return _getSerialNumber; }
            set {
                if (Equals(GetSerialNumber, value)) {
                    return;
                }
                _getSerialNumber = value;
                OnPropertyChanged(nameof(GetSerialNumber));
            }
        }

        private Func<string> _getDeviceModel;

        private Func<string> GetDeviceModel
        {
            get { return _getDeviceModel; }
            set {
                if (Equals(GetDeviceModel, value)) {
                    return;
                }
                _getDeviceModel = value;
                OnPropertyChanged(nameof(GetDeviceModel));
            }
        }

        /// <summary>
        /// Set once in the constructor. Supplies the serial number, the model, and the
        /// configuration and motor services queried while calculating forbidden ranges.
        /// </summary>
        private ServicesProvider Services { get; }
        #endregion
    }
}
