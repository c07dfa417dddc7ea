using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Mint.Abstractions.Generic;
using Mint.OpticalSystem;
using Mint.Services;
using Utils;

namespace Garlic
{
    /// <summary>
    /// The output of one device: which interactions it offers and which of them the user prefers,
    /// setting a wavelength through the wavelength control service (checked first, then set, and
    /// the output then followed until the motors stop), presets, and the main shutter and
    /// interlock, polled every 300 ms. Notifications reach the views on the context the view model
    /// was made on.
    /// </summary>
    public class OutputControlViewModel : IOutputControlViewModel
    {
        public enum MessagesForViewEnum
        {
            /// <summary>
            /// A wavelength was asked for while no interaction is selected.
            /// </summary>
            UserShouldSelectInteraction
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            OnUiContext(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
        }

        private readonly SynchronizationContext uiContext;
        private readonly PausableHelper pausable = new PausableHelper();
        private readonly Subject<MessagesForViewEnum> messagesForView = new Subject<MessagesForViewEnum>();
        private readonly List<IDisposable> toDispose = new List<IDisposable>();

        /// <summary>
        /// True while the lists are filled from the preferences, so filling them saves nothing.
        /// </summary>
        private bool isSettingUp;

        /// <summary>
        /// Cleared when the optical configuration may have changed; the next poll loads the
        /// interactions again.
        /// </summary>
        private bool areInteractionsLoaded;

        private UpdateStateHelper Looper { get; }

        public ServicesProvider ServicesProvider { get; }
        public IShowDialogExtended ShowDialogProvider { get; }
        private IDeviceUserPreferencesProvider UserPreferencesProvider { get; }
        public LaserControlViewModel LaserControl { get; }

        private IWavelengthControlService WavelengthControlService => ServicesProvider.WavelengthControlService;

        public OutputControlViewModel(ServicesProvider servicesProvider, IDeviceUserPreferencesProvider userPreferencesProvider, IShowDialogExtended showDialogProvider, LaserControlViewModel laserControl)
        {
            uiContext = SynchronizationContext.Current;
            ServicesProvider = servicesProvider;
            UserPreferencesProvider = userPreferencesProvider;
            ShowDialogProvider = showDialogProvider;
            LaserControl = laserControl;

            SetupFromUserPreferences();
            PossibleInteractions.ItemPropertyChanged += PossibleInteractions_ItemPropertyChanged;
            InteractionGroups.CollectionChanged += InteractionGroups_CollectionChanged;
            InteractionGroups.ItemPropertyChanged += InteractionGroups_ItemPropertyChanged;
            UserPreferencesProvider.PropertyChanged += UserPreferencesProvider_PropertyChanged;
            ServicesProvider.PropertyChanged += ServicesProvider_PropertyChanged;
            // Another device has its own preferences and its own interactions.
            toDispose.Add(ServicesProvider.ConnectedDeviceSerialNumberChanged.Subscribe(d =>
            {
                SetupFromUserPreferences();
                OpticalOutput = OutputData.Undefined;
                areInteractionsLoaded = false;
            }));
            PostSharpCommandBinder.BindCommands(this);
            Looper = new UpdateStateHelper(TimeSpan.FromMilliseconds(300), UpdateState) { IgnoreExceptions = true, LogExceptions = false };
        }

        #region State

        private OutputData opticalOutput = OutputData.Undefined;
        /// <summary>
        /// The output set last through this view model, as the server calculated it.
        /// </summary>
        public OutputData OpticalOutput
        {
            get => opticalOutput;
            private set
            {
                if (Equals(opticalOutput, value)) return;
                opticalOutput = value;
                OnPropertyChanged();
            }
        }

        private double targetOutputWavelength = -1;
        /// <summary>
        /// The wavelength entered by the user, in the user's units; -1 until one is entered.
        /// </summary>
        public double TargetOutputWavelength
        {
            get => targetOutputWavelength;
            set
            {
                if (targetOutputWavelength == value) return;
                targetOutputWavelength = value;
                OnPropertyChanged();
            }
        }

        private double stepSize = 20;
        /// <summary>
        /// The wavelength step, in the user's units; it is saved in the preferences.
        /// </summary>
        public double StepSize
        {
            get => stepSize;
            set
            {
                if (stepSize == value || value <= 0) return;
                stepSize = value;
                SavePreferences(d => d.WavelengthStepSize = value);
                OnPropertyChanged();
            }
        }

        public bool IsWavenumberUsed => UserPreferencesProvider.WavelengthUnits == WavelengthUnits.Cm1;

        private bool isShutterOpen;
        /// <summary>
        /// Setting it asks the device to open or close the main shutter; the value shown changes
        /// only when the next poll reports it.
        /// </summary>
        public bool IsShutterOpen
        {
            get => isShutterOpen;
            set
            {
                if (isShutterOpen == value) return;
                try
                {
                    ServicesProvider.ShutterInterlockService.SetOpenCloseShutter(value);
                }
                catch (Exception e)
                {
                    exceptionLogger.logException(e);
                }
                OnPropertyChanged();
            }
        }

        private bool isInterlockOpen;
        public bool IsInterlockOpen
        {
            get => isInterlockOpen;
            private set
            {
                if (isInterlockOpen == value) return;
                isInterlockOpen = value;
                OnPropertyChanged();
            }
        }

        private bool isShutterTemporarilyClosedDueSafetyReasons;
        public bool IsShutterTemporarilyClosedDueSafetyReasons
        {
            get => isShutterTemporarilyClosedDueSafetyReasons;
            private set
            {
                if (isShutterTemporarilyClosedDueSafetyReasons == value) return;
                isShutterTemporarilyClosedDueSafetyReasons = value;
                OnPropertyChanged();
            }
        }

        public string SerialNumber => ServicesProvider.SerialNumber;
        public string DeviceModel => ServicesProvider.DeviceModel;

        private bool isWavelengthControlFocused;
        public bool IsWavelengthControlFocused
        {
            get => isWavelengthControlFocused;
            set
            {
                if (isWavelengthControlFocused == value) return;
                isWavelengthControlFocused = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Messages for the view that shows this view model, e.g. to draw the user's eye to the
        /// interactions button.
        /// </summary>
        public IObservable<MessagesForViewEnum> MessagesForView => messagesForView;

        private bool allowToSuppressNonCriticalMessages;
        /// <summary>
        /// When set, the messages the separation devices give for a new output are not shown.
        /// </summary>
        public bool AllowToSuppressNonCriticalMessages
        {
            get => allowToSuppressNonCriticalMessages;
            set
            {
                if (allowToSuppressNonCriticalMessages == value) return;
                allowToSuppressNonCriticalMessages = value;
                SavePreferences(d => d.SuppressNonCriticalMessages = value);
                OnPropertyChanged();
            }
        }

        private bool allowToIgnoreSeparation;
        public bool AllowToIgnoreSeparation
        {
            get => allowToIgnoreSeparation;
            set
            {
                if (allowToIgnoreSeparation == value) return;
                allowToIgnoreSeparation = value;
                OnPropertyChanged();
            }
        }

        private bool ignoreSeparation;
        public bool IgnoreSeparation
        {
            get => ignoreSeparation;
            set
            {
                if (ignoreSeparation == value) return;
                ignoreSeparation = value;
                OnPropertyChanged();
            }
        }

        private bool showLaserControl;
        public bool ShowLaserControl
        {
            get => showLaserControl;
            set
            {
                if (showLaserControl == value) return;
                showLaserControl = value;
                SavePreferences(d => d.ShowLaserControl = value);
                OnPropertyChanged();
            }
        }

        private bool allowUserToSelectMultiplePreferedInteractions;
        public bool AllowUserToSelectMultiplePreferedInteractions
        {
            get => allowUserToSelectMultiplePreferedInteractions;
            set
            {
                if (allowUserToSelectMultiplePreferedInteractions == value) return;
                allowUserToSelectMultiplePreferedInteractions = value;
                SavePreferences(d => d.AllowUserToSelectMultiplePreferedInteractions = value);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The widest wavelength range the directly usable interactions cover without a gap.
        /// </summary>
        public DoubleRange MaxGaplessCalibrationRange => CalculateMaxGaplessRange(PossibleInteractions.ToList().Where(d => !d.IsForIndirectUseOnly).Select(d => d.OutputRange));

        #endregion

        #region Interactions

        public FullyObservableCollection<BasicInteractionWithPriority> PossibleInteractions { get; } = new FullyObservableCollection<BasicInteractionWithPriority>();

        public FullyObservableCollection<InteractionGroup> InteractionGroups { get; } = new FullyObservableCollection<InteractionGroup>();

        /// <summary>
        /// True while the user has selected no interaction: then any directly usable one may give
        /// the wavelength.
        /// </summary>
        public bool UseAnyInteraction => !PossibleInteractions.ToList().Any(d => d.IsSelected);

        /// <summary>
        /// The selected interactions with their priorities.
        /// </summary>
        public List<InteractionPriority> SelectedInteractionsPriorities => PossibleInteractions.ToList().Where(d => d.IsSelected).ToInteractionPriority().ToList();

        /// <summary>
        /// Loads the interactions the active optical configuration gives, keeping the priorities
        /// and the selection the user saved for each.
        /// </summary>
        private void LoadPossibleInteractions()
        {
            var interactions = WavelengthControlService.GetExpandedInteractions();
            var preferences = UserPreferencesProvider.GetOutputControlPreferences();
            var items = interactions.Select(d => new BasicInteractionWithPriority(d)
            {
                Priority = preferences.Priorities.FirstOrDefault(p => p.Type == d.Type)?.Priority ?? InteractionPriority.FallbackPriority,
                IsSelected = preferences.PreferedInteractions.Contains(d.Type)
            }).ToList();
            OnUiContext(() =>
            {
                isSettingUp = true;
                PossibleInteractions.Clear();
                items.ForEach(d => PossibleInteractions.Add(d));
                isSettingUp = false;
                OnPropertyChanged(nameof(MaxGaplessCalibrationRange));
            });
            areInteractionsLoaded = true;
        }

        private void PossibleInteractions_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            if (isSettingUp)
                return;
            if (e.PropertyName == nameof(BasicInteractionWithPriority.IsSelected))
                SavePreferences(d => d.PreferedInteractions = PossibleInteractions.Where(x => x.IsSelected).Select(x => x.Type).ToList());
            if (e.PropertyName == nameof(BasicInteractionWithPriority.Priority))
                SavePreferences(d => d.Priorities = PossibleInteractions.ToInteractionPriority().ToList());
        }

        private void InteractionGroups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SaveInteractionGroups();
        }

        private void InteractionGroups_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            SaveInteractionGroups();
        }

        private void SaveInteractionGroups()
        {
            if (isSettingUp)
                return;
            SavePreferences(d => d.InteractionGroups = InteractionGroups.ToList());
        }

        /// <summary>
        /// The selected interactions become a new group, named "Group 1", "Group 2", ... after the
        /// first number no group uses yet.
        /// </summary>
        public InteractionGroup SaveCurrentlySelectedInteractionsAsGroupDontAskForName()
        {
            var number = 1;
            while (InteractionGroups.Any(d => d.Name == "Group " + number))
                number++;
            var group = new InteractionGroup("Group " + number)
            {
                Interactions = PossibleInteractions.Where(d => d.IsSelected).Select(d => d.Type).ToList()
            };
            InteractionGroups.Add(group);
            return group;
        }

        [PostSharpCommand]
        public ICommand SelectInteractionGroupCommand { get; private set; }

        /// <summary>
        /// Selects the interactions of the group and no other.
        /// </summary>
        public void SelectInteractionGroup(object group)
        {
            if (!(group is InteractionGroup interactionGroup))
                return;
            foreach (var item in PossibleInteractions)
                item.IsSelected = interactionGroup.Interactions.Contains(item.Type);
        }

        /// <summary>
        /// The interaction to set a wavelength with: among the successful checks of directly usable
        /// interactions, the highest priority wins; a tie goes to the interaction in use, then to
        /// the lowest device index, then by name. Null when no check succeeded.
        /// </summary>
        public static string ChooseInteraction(IEnumerable<BasicInteractionWithPriority> possibleInteractions, IEnumerable<WavelengthCalculationResult> checkResults, string interactionInUse)
        {
            var possible = possibleInteractions.ToList();
            var best = checkResults
                .Where(d => d.IsSuccess && !d.IsForIndirectUseOnly)
                .Select(d => new InteractionPriority
                {
                    Type = d.Interaction,
                    Priority = possible.FirstOrDefault(p => p.Type == d.Interaction)?.Priority ?? InteractionPriority.FallbackPriority
                })
                .GroupBy(d => d.Priority)
                .OrderByDescending(d => d.Key)
                .FirstOrDefault();
            if (best == null)
                return null;
            return best.FirstOrDefault(d => d.Type == interactionInUse)?.Type
                   ?? best.OrderBy(d => d.Type.CalculateDeviceIndex()).ThenBy(d => d.Type).First().Type;
        }

        /// <summary>
        /// The widest range that the ranges cover without a gap: overlapping or touching ranges
        /// are joined. Empty when no range is given.
        /// </summary>
        public static DoubleRange CalculateMaxGaplessRange(IEnumerable<DoubleRange> ranges)
        {
            DoubleRange widest = DoubleRange.EmptyRange;
            DoubleRange current = null;
            foreach (var range in ranges.Where(d => d != null && !d.IsEmpty).OrderBy(d => d.From))
            {
                if (current != null && range.From <= current.To)
                {
                    current = new DoubleRange(current.From, Math.Max(current.To, range.To));
                }
                else
                {
                    current = new DoubleRange(range.From, range.To);
                }
                if (widest.IsEmpty || current.Diff > widest.Diff)
                    widest = current;
            }
            return widest;
        }

        public void OpticalConfigChanging()
        {
            areInteractionsLoaded = false;
        }

        #endregion

        #region Setting the wavelength

        /// <summary>
        /// Checks the wavelength first and sets it only when the check succeeds; a successful set
        /// becomes the followed output. Refused while paused.
        /// </summary>
        public WavelengthCalculationResult SetWavelength(WavelengthDataSingleInteraction wavelengthData)
        {
            return SetWavelength(wavelengthData, false, null);
        }

        /// <summary>
        /// The output followed after a successful set counts as the preset of presetGuid, if one
        /// is given.
        /// </summary>
        private WavelengthCalculationResult SetWavelength(WavelengthDataSingleInteraction wavelengthData, bool forBackground, string presetGuid)
        {
            if (pausable.IsPaused)
                return new WavelengthCalculationResult("Setting the wavelength is paused.", false) { Interaction = wavelengthData.Interaction, Output = wavelengthData.Wavelength };
            try
            {
                WavelengthCalculationResult result;
                if (forBackground)
                {
                    result = WavelengthControlService.SetWavelengthForBackground(wavelengthData);
                }
                else
                {
                    result = WavelengthControlService.CheckIfCanSetOutput(wavelengthData);
                    if (result.IsSuccess)
                        result = WavelengthControlService.SetWavelength(wavelengthData);
                }
                if (result.IsSuccess)
                    FollowOutput(result, presetGuid);
                return result;
            }
            catch (Exception e)
            {
                exceptionLogger.logException(e);
                return new WavelengthCalculationResult(e.Message, false) { Interaction = wavelengthData.Interaction, Output = wavelengthData.Wavelength };
            }
        }

        private void FollowOutput(WavelengthCalculationResult result, string presetGuid)
        {
            OpticalOutput = new OutputData
            {
                Wavelength = result.Output,
                Interaction = result.Interaction,
                OpticalDeviceOutputs = new Dictionary<int, double>(result.OpticalDeviceOutputs),
                IsPreset = !string.IsNullOrEmpty(presetGuid),
                PresetGuid = presetGuid ?? ""
            };
        }

        public Task<SetWavelengthAndWaitResult> SetWavelengthAndWaitTillCompletionAsync(WavelengthDataSingleInteraction wavelengthData, CancellationToken cancel = default, double timeoutInSeconds = 0)
        {
            return SetWavelengthAndWaitAsync(wavelengthData, false, cancel, timeoutInSeconds);
        }

        public Task<SetWavelengthAndWaitResult> SetWavelengthAndWaitTillCompletionForBackgroundAsync(WavelengthDataSingleInteraction wavelengthData, CancellationToken cancel = default, double timeoutInSeconds = 0)
        {
            return SetWavelengthAndWaitAsync(wavelengthData, true, cancel, timeoutInSeconds);
        }

        private async Task<SetWavelengthAndWaitResult> SetWavelengthAndWaitAsync(WavelengthDataSingleInteraction wavelengthData, bool forBackground, CancellationToken cancel, double timeoutInSeconds)
        {
            var result = await Task.Run(() => SetWavelength(wavelengthData, forBackground, null));
            if (!result.IsSuccess)
                return new SetWavelengthAndWaitResult(result, false);
            var arrived = await WaitTillMotorsStopAsync(result.MotorPositions.Keys.ToList(), cancel, timeoutInSeconds);
            return new SetWavelengthAndWaitResult(result, !arrived);
        }

        /// <summary>
        /// Polls the motors every 100 ms until none of them moves. False when the wait is
        /// cancelled, times out (a timeout of 0 or less waits as long as needed) or the motors
        /// can't be asked.
        /// </summary>
        private async Task<bool> WaitTillMotorsStopAsync(List<int> motorIndexes, CancellationToken cancel, double timeoutInSeconds)
        {
            var deadline = timeoutInSeconds > 0 ? DateTime.Now.AddSeconds(timeoutInSeconds) : DateTime.MaxValue;
            try
            {
                while (true)
                {
                    var motors = ServicesProvider.MotorsService;
                    if (!motorIndexes.Any(d => motors.GetMotorIsMoving(d)))
                        return true;
                    if (DateTime.Now > deadline)
                        return false;
                    await Task.Delay(100, cancel);
                }
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception e)
            {
                exceptionLogger.logException(e);
                return false;
            }
        }

        /// <summary>
        /// The interactions that can give the wavelength are listed when informAboutGoodInteractions
        /// is set.
        /// </summary>
        public WavelengthCantBeSetMessage GenerateMessageAfterWavelengthSettingFailed(double wavelength, WavelengthCalculationResult settingResult, bool informAboutGoodInteractions)
        {
            var title = $"Wavelength {doubleToNiceString.ToNiceString(wavelength, 6, false)} nm can't be set" + (string.IsNullOrEmpty(settingResult?.Interaction) ? "" : " with " + settingResult.Interaction);
            var message = settingResult?.Message ?? "";
            var others = PossibleInteractions.ToList()
                .Where(d => d.Type != settingResult?.Interaction && !d.IsForIndirectUseOnly && d.OutputRange != null && d.OutputRange.IsValueInRange(wavelength))
                .Select(d => d.Type)
                .ToList();
            if (informAboutGoodInteractions && others.Count > 0)
                message += Environment.NewLine + "It can be set with " + string.Join(", ", others) + ".";
            return new WavelengthCantBeSetMessage(title, message, others.Count > 0);
        }

        [PostSharpCommand]
        public ICommand SetTargetOutputWavelengthCommand { get; private set; }

        /// <summary>
        /// Sets TargetOutputWavelength with the best of the selected interactions. With none
        /// selected the view is asked to point the user to the interactions; a wavelength none
        /// of them gives shows why.
        /// </summary>
        public async Task SetTargetOutputWavelengthAsync()
        {
            var selected = PossibleInteractions.Where(d => d.IsSelected).ToList();
            if (selected.Count == 0)
            {
                messagesForView.OnNext(MessagesForViewEnum.UserShouldSelectInteraction);
                return;
            }
            var wavelength = UserPreferencesProvider.WavelengthUnits.ToNanometers(TargetOutputWavelength);
            var interactionInUse = OpticalOutput.Interaction;
            WavelengthCalculationResult result;
            try
            {
                result = await Task.Run(() =>
                {
                    var checks = WavelengthControlService.CheckIfCanSetOutputs(selected.Select(d => new WavelengthDataSingleInteraction(wavelength, d.Type)).ToList());
                    var interaction = ChooseInteraction(selected, checks, interactionInUse);
                    if (interaction != null)
                        return SetWavelength(new WavelengthDataSingleInteraction(wavelength, interaction));
                    return checks.FirstOrDefault(d => !d.IsSuccess)
                           ?? new WavelengthCalculationResult("The selected interactions give this wavelength only for indirect use.", false) { Output = wavelength };
                });
            }
            catch (Exception e)
            {
                exceptionLogger.logException(e);
                await ShowDialogProvider.ShowErrorAsync(e.Message);
                return;
            }
            await ShowResultAsync(wavelength, result);
        }

        [PostSharpCommand]
        public ICommand ChangeWavelengthByStepSizeCommand { get; private set; }

        /// <summary>
        /// Moves the output by StepSize times the multiplier, in the user's units, with the
        /// interaction in use: "1" one step up, "-1" one step down.
        /// </summary>
        public async Task ChangeWavelengthByStepSizeAsync(string multiplier)
        {
            if (OpticalOutput.IsUndefined || !double.TryParse(multiplier, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsedMultiplier))
                return;
            var units = UserPreferencesProvider.WavelengthUnits;
            var target = units.FromNanometers(OpticalOutput.Wavelength) + StepSize * parsedMultiplier;
            TargetOutputWavelength = target;
            var wavelength = units.ToNanometers(target);
            var interaction = OpticalOutput.Interaction;
            var result = await Task.Run(() => SetWavelength(new WavelengthDataSingleInteraction(wavelength, interaction)));
            await ShowResultAsync(wavelength, result);
        }

        /// <summary>
        /// A failure shows why; a success shows the separation devices' messages unless they are
        /// suppressed.
        /// </summary>
        private async Task ShowResultAsync(double wavelength, WavelengthCalculationResult result)
        {
            if (!result.IsSuccess)
            {
                var message = GenerateMessageAfterWavelengthSettingFailed(wavelength, result, true);
                await ShowDialogProvider.ShowInformationAsync(message.Title, message.Message);
                return;
            }
            var texts = result.Messages.Where(d => !string.IsNullOrWhiteSpace(d.Text)).Select(d => d.Text).ToList();
            if (texts.Count > 0 && !AllowToSuppressNonCriticalMessages)
                await ShowDialogProvider.ShowInformationAsync("Separation", string.Join(Environment.NewLine, texts));
        }

        /// <summary>
        /// Sets the observed wavelength with the interaction in use, or, when
        /// skipMovingToRelevantPoint is set, the wavelength one StepSize further in the direction
        /// asked for. A failure is shown only when the user asked for it, not for an automatic
        /// repeat.
        /// </summary>
        public async Task SetCurrentNearestObservedWavelength(double observedWavelength, bool isAutomaticRepeatEvent = false, bool skipMovingToRelevantPoint = false, bool isDirectionForward = true)
        {
            var units = UserPreferencesProvider.WavelengthUnits;
            var target = units.FromNanometers(observedWavelength);
            if (skipMovingToRelevantPoint)
                target += isDirectionForward ? StepSize : -StepSize;
            TargetOutputWavelength = target;
            var wavelength = units.ToNanometers(target);
            var result = await SetWavelengthAndWaitTillCompletionAsync(new WavelengthDataSingleInteraction(wavelength, OpticalOutput.Interaction));
            if (!result.IsSuccess && !isAutomaticRepeatEvent)
                await ShowResultAsync(wavelength, result.SettingResult);
        }

        #endregion

        #region Presets

        /// <summary>
        /// The output in use as a preset: the saved preset it was set from, or an unsaved one.
        /// Null while no output is known.
        /// </summary>
        public PresetData GenerateCurrentPreset()
        {
            var output = OpticalOutput;
            if (output.IsUndefined)
                return null;
            return new PresetData
            {
                Wavelength = output.Wavelength,
                Interaction = output.Interaction,
                GUID = output.IsPreset ? output.PresetGuid : null
            };
        }

        /// <summary>
        /// Sets the preset's wavelength with its interaction; the output then counts as that
        /// preset.
        /// </summary>
        public WavelengthCalculationResult SetPreset(PresetData preset)
        {
            return SetWavelength(new WavelengthDataSingleInteraction(preset.Wavelength, preset.Interaction), false, preset.GUID);
        }

        #endregion

        public void SetFocusOnWavelengthTextBox()
        {
            // Raised as a change to true each time, so the view focuses the box again.
            IsWavelengthControlFocused = false;
            IsWavelengthControlFocused = true;
        }

        #region Polling

        private void UpdateState()
        {
            if (!ServicesProvider.IsConnected)
                return;
            if (!areInteractionsLoaded)
                LoadPossibleInteractions();
            var main = ServicesProvider.ShutterInterlockService.GetState().Shutters.FirstOrDefault(d => d.Index == 0);
            if (main == null)
                return;
            if (isShutterOpen != main.IsShutterOpen)
            {
                isShutterOpen = main.IsShutterOpen;
                OnPropertyChanged(nameof(IsShutterOpen));
            }
            IsShutterTemporarilyClosedDueSafetyReasons = main.IsClosedUntilNotice;
            IsInterlockOpen = IsClosedByInterlock(main);
        }

        /// <summary>
        /// The interlock holds a shutter closed under a close ID that starts with "Interlock"
        /// (timed IDs carry a "_Timed_" suffix).
        /// </summary>
        private static bool IsClosedByInterlock(Mint.Abstractions.IndexedShutterState shutter)
        {
            return shutter.IsClosedUntilNotice && shutter.UntilNoticeCloseIDs.Any(d => d.StartsWith("Interlock", StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region Preferences

        private void SetupFromUserPreferences()
        {
            var preferences = UserPreferencesProvider.GetOutputControlPreferences();
            isSettingUp = true;
            stepSize = preferences.WavelengthStepSize;
            allowToSuppressNonCriticalMessages = preferences.SuppressNonCriticalMessages;
            showLaserControl = preferences.ShowLaserControl;
            allowUserToSelectMultiplePreferedInteractions = preferences.AllowUserToSelectMultiplePreferedInteractions;
            InteractionGroups.Clear();
            preferences.InteractionGroups.Where(d => d != null).ToList().ForEach(d => InteractionGroups.Add(d));
            isSettingUp = false;
            OnPropertyChanged(nameof(StepSize));
            OnPropertyChanged(nameof(AllowToSuppressNonCriticalMessages));
            OnPropertyChanged(nameof(ShowLaserControl));
            OnPropertyChanged(nameof(AllowUserToSelectMultiplePreferedInteractions));
            OnPropertyChanged(nameof(IsWavenumberUsed));
        }

        private void SavePreferences(Action<OutputControlPreferences> modify)
        {
            var preferences = UserPreferencesProvider.GetOutputControlPreferences();
            modify(preferences);
            UserPreferencesProvider.SaveOutputControlPreferences(preferences);
        }

        private void UserPreferencesProvider_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IDeviceUserPreferencesProvider.WavelengthUnits))
                OnPropertyChanged(nameof(IsWavenumberUsed));
        }

        private void ServicesProvider_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ServicesProvider.SerialNumber))
                OnPropertyChanged(nameof(SerialNumber));
            if (e.PropertyName == nameof(ServicesProvider.DeviceModel))
                OnPropertyChanged(nameof(DeviceModel));
        }

        #endregion

        #region IPausable

        public void Pause(string key)
        {
            pausable.Pause(key);
        }

        public void Resume(string key)
        {
            pausable.Resume(key);
        }

        public void ResumeAll()
        {
            pausable.ResumeAll();
        }

        #endregion

        /// <summary>
        /// Without a context (no UI), right away on the calling thread.
        /// </summary>
        private void OnUiContext(Action action)
        {
            if (uiContext == null)
                action();
            else
                uiContext.Post(_ => action(), null);
        }

        #region IDisposable Support
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Looper.Dispose();
                    toDispose.ForEach(d => d.Dispose());
                    UserPreferencesProvider.PropertyChanged -= UserPreferencesProvider_PropertyChanged;
                    ServicesProvider.PropertyChanged -= ServicesProvider_PropertyChanged;
                    messagesForView.OnCompleted();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
