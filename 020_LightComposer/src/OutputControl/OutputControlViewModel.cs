/*
 * Drives one output channel: it mirrors the device's actual wavelength, checks it against the
 * channel's range, and sends wavelength and GDD targets through the OutputSetter. The constructor
 * wires everything in a fixed order: services and the OPA attenuator, error and warning logging,
 * the emission shutter lookup (put off until the Topas locator reports interactions), optional
 * beam stabilization, commands, settings listeners and two pollers. A 100 ms poller copies the
 * idler or signal wavelength into ActualWavelength, whose setter re-runs the range check and may
 * close the emission shutter. Settings-change handlers write the matching JSON file under the
 * channel's folder, and presets store and replay wavelength, GDD and attenuator transmission.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Garlic;
using LightComposer.Attenuator;
using LightComposer.Device;
using LightComposer.Device.Helpers;
using LightComposer.ErrorChecker;
using LightComposer.GlobalHelpers;
using LightComposer.OutputBeamStabilization;
using LightComposer.OutputControl.ChannelSettings;
using LightComposer.Setters.OutputSetter;
using LightComposer.Setters.OutputSetter.Helpers;
using EvmeVia.Abstractions;
using Mint.Abstractions.Generic;
using Newtonsoft.Json;
using QuadrantsBeamPositioning.Beam.Models;
using SylaTec;
using Utils;
using Serilog;

namespace LightComposer.OutputControl
{
    public sealed class OutputControlViewModel : IBeamViewModelInjection, System.ComponentModel.INotifyPropertyChanged, IDisposable
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Shutter matched by EmissionShutterId in AddEmissionShutterFromTopas; it stays null when
        /// no shutter has that index, and the range check then leaves shutters alone.
        /// </summary>
        private SecondaryShutterViewModel _emissionShutter;


        public SecondaryShutterViewModel EmissionShutter
        {
            get
            {
                return _emissionShutter;
            }
            set
            {
                if (Equals(_emissionShutter, value))
                {
                    return;
                }

                _emissionShutter = value;
            }
        }

        private bool _isOnlyControl;
        public bool IsOnlyControl
        {
            get => _isOnlyControl;
            set
            {
                if (_isOnlyControl == value) return;
                _isOnlyControl = value;
            }
        }

        private bool _externalAttenuatorHasErrors;

        public bool ExternalAttenuatorHasErrors
        {
            get
            {
                return _externalAttenuatorHasErrors;
            }
            set
            {
                if (_externalAttenuatorHasErrors == value) return;
                _externalAttenuatorHasErrors = value;
            }
        }

        /// <summary>
        /// Filled by WavelengthHelper.UpdateWavelengthRange once Topas reports interactions; a
        /// range whose From and To lie within 0.0001 of each other turns the out-of-range check
        /// off.
        /// </summary>
        private DoubleRange _wavelengthRange = new DoubleRange();
        public DoubleRange WavelengthRange
        {
            get => _wavelengthRange;
            private set
            {
                if (Equals(_wavelengthRange, value)) return;
                _wavelengthRange = value;
            }
        }

        /// <summary>
        /// Only stored here; it is handed out through
        /// IBeamViewModelInjection.GetCurrentTargetWavelength.
        /// </summary>
        private double _targetWavelengthToSet;
        public double TargetWavelengthToSet
        {
            get
            {
                return _targetWavelengthToSet;
            }
            set
            {
                if (_targetWavelengthToSet == value) return;
                _targetWavelengthToSet = value;
            }
        }

        private double _actualWavelength;
        public double ActualWavelength
        {
            get
            {
                return _actualWavelength;
            }
            private set
            {
                if (_actualWavelength == value) return;
                // Changes smaller than 0.0001 are dropped, so 800.00005 arriving while 800 is held
                // leaves both the value and the range check untouched; a real change re-runs
                // CheckIfWavelengthIsOutOfRange.
                if (Math.Abs(value - _actualWavelength) < 0.0001) return;
                _actualWavelength = value;
                CheckIfWavelengthIsOutOfRange();
            }
        }

        /// <summary>
        /// Calls AdjustActualWavelength every 100 ms for the life of the object and is disposed in
        /// Dispose.
        /// </summary>
        private UpdateStateHelper TopasLooper { get; }

        private bool _isOpaEnabled;
        public bool IsOpaEnabled
        {
            get
            {
                return _isOpaEnabled;
            }
            set
            {
                if (_isOpaEnabled == value) return;
                _isOpaEnabled = value;
            }
        }

        /// <summary>
        /// Case-sensitive comparison, so only the exact text "OPA" counts.
        /// </summary>
        public bool IsChannelOpa => ChannelSettings.GeneralSettings.OutputType.Equals("OPA");

        /// <summary>
        /// A degenerate range counts as no limit. Otherwise, for a range of 1150 to 2600, an actual
        /// 1100 sets IsWavelengthOutOfRange and closes the emission shutter if it is open; back at
        /// 1200 the flag clears but the shutter is not reopened.
        /// </summary>
        private void CheckIfWavelengthIsOutOfRange()
        {
            if (Math.Abs(WavelengthRange.From - WavelengthRange.To) < 0.0001)
            {
                IsWavelengthOutOfRange = false;
                return;
            }

            IsWavelengthOutOfRange = ActualWavelength < WavelengthRange.From || ActualWavelength > WavelengthRange.To;
            if (EmissionShutter != null && IsWavelengthOutOfRange && EmissionShutter.IsOpen)
            {
                EmissionShutter.CloseShutter();
            }
        }

        private double _targetWavelength;
        public double TargetWavelength
        {
            get
            {
                return _targetWavelength;
            }
            set
            {
                if (_targetWavelength == value) return;
                // A target within 0.0001 of the stored one is neither stored nor sent.
                if (Math.Abs(_targetWavelength - value) < 0.0001) return;


                _targetWavelength = value;


                // With the ignore flag raised only the stored target changes; otherwise the set is
                // started and not awaited, so the property returns before the device moves.
                if (_ignoreWavelengthChanges) return;
                OutputSetter.SetWavelengthAfterKeyStroke(this, ChannelSettings.GeneralSettings.Interaction).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Raised only around a single TargetWavelength assignment, here and in ApplyPreset, so the
        /// setter stores the value without starting a wavelength set.
        /// </summary>
        private bool _ignoreWavelengthChanges;

        public void ChangeTargetWavelengthWithoutActual(double wavelength)
        {
            _ignoreWavelengthChanges = true;
            TargetWavelength = wavelength;
            _ignoreWavelengthChanges = false;
        }

        private bool _isWavelengthOutOfRange;
        /// <summary>
        /// Written by CheckIfWavelengthIsOutOfRange; a value written from outside is replaced at
        /// the next actual-wavelength change.
        /// </summary>
        public bool IsWavelengthOutOfRange
        {
            get
            {
                return _isWavelengthOutOfRange;
            }
            set
            {
                if (_isWavelengthOutOfRange == value) return;
                _isWavelengthOutOfRange = value;
            }
        }

        /// <summary>
        /// GDD target held divided by 1000; SetGDD multiplies it back, so 2.5 is sent as 2500.
        /// </summary>
        private double _targetGDDInThousands;
        public double TargetGDDInThousands
        {
            get
            {
                return _targetGDDInThousands;
            }
            set
            {
                if (_targetGDDInThousands == value) return;
                // Each accepted change fires SetGDD without awaiting it; SetGDD returns at once
                // while _ignoreGDDChanges is raised.
                if (Math.Abs(_targetGDDInThousands - value) <= 0.0001) return;
                _targetGDDInThousands = value;
                SetGDD(value).ConfigureAwait(false);
            }
        }

        private double _currentGDDInThousands;
        public double CurrentGDDInThousands
        {
            get
            {
                return _currentGDDInThousands;
            }
            set
            {
                if (_currentGDDInThousands == value) return;
                _currentGDDInThousands = value;
            }
        }

        /// <summary>
        /// Full-unit value, e.g. 1.2 in thousands gives 1200; SaveCurrentOutputAsPreset stores this
        /// form.
        /// </summary>
        public double CurrentGDD => CurrentGDDInThousands * 1000;

        /// <summary>
        /// Recomputed every second by UpdateGDDRange when GDD is not static;
        /// ValidGDDRangeForDisplay holds the squeezed copy used for display.
        /// </summary>
        private DoubleRange _validGDDRange;

        public DoubleRange ValidGDDRange
        {
            get => _validGDDRange;
            set
            {
                if (Equals(_validGDDRange, value)) return;
                _validGDDRange = value;
            }
        }

        private DoubleRange _validGDDRangeForDisplay;

        public DoubleRange ValidGDDRangeForDisplay
        {
            get => _validGDDRangeForDisplay;
            set
            {
                if (Equals(_validGDDRangeForDisplay, value)) return;
                _validGDDRangeForDisplay = value;
            }
        }

        /// <summary>
        /// Both ranges are derived from the interaction and the actual wavelength, so they follow
        /// the 100 ms wavelength poll on the next one-second refresh.
        /// </summary>
        private void UpdateGDDRange()
        {
            ValidGDDRange = OutputServices.CompressorCalculator.CalculateDispersionRange(
                ChannelSettings.GeneralSettings.Interaction, ActualWavelength);
            ValidGDDRangeForDisplay = OutputServices.CompressorCalculator.SqueezeGDDRange(ValidGDDRange);
        }

        /// <summary>
        /// Unlike SetGDD, this takes the interaction from
        /// Topas.OutputControlViewModel.OpticalOutput and passes data.GDD as given, in full units
        /// rather than thousands.
        /// </summary>
        public bool CheckCanSetGDD(DispersionData data)
        {
            return OutputServices.CompressorCalculator.CalculateDispersionPositions(Topas.OutputControlViewModel.OpticalOutput.Interaction,
                ActualWavelength, data.GDD).IsSuccess;
        }

        /// <summary>
        /// Null when the channel has no OutputBeamStabilizationSettings; HasOutputBeamStabilization
        /// also treats the dummy implementation as absent.
        /// </summary>
        public BeamPositioning.Models.IBeamStabilization OutputBeamStabilizer { get; }
        private Locator Topas { get; }

        private ILogger Logger { get; }

        private OutputSetter _outputSetter;
        public OutputSetter OutputSetter
        {
            get => _outputSetter;
            set
            {
                if (Equals(_outputSetter, value)) return;
                _outputSetter = value;
            }
        }

        /// <summary>
        /// Built by OutputControlConfigurator and may be null; when it is, the constructor turns
        /// external analog control off.
        /// </summary>
        public AttenuatorViewModel OPAAttenuator { get; }

        public bool DoesHaveOpaAttenuator => OPAAttenuator != null;

        /// <summary>
        /// Created only for channels whose OutputType is exactly "1030".
        /// </summary>
        public AttenuatorViewModel LaserAttenuator { get; }

        public bool HasLaserAttenuator => LaserAttenuator != null;


        public OutputServices OutputServices { get; }

        private DataUploader LogsUploader { get; }

        public OutputConfiguration OutputConfiguration { get; }

        public WavelengthSetterConfiguration WavelengthSetterConfiguration { get; }

        public ChannelSettings.ChannelSettings ChannelSettings { get; }


        /// <summary>
        /// While true, SetGDD returns without sending anything.
        /// </summary>
        private bool _ignoreOutputChanges;
        public bool IgnoreOutputChanges
        {
            get
            {
                return _ignoreOutputChanges;
            }
            set
            {
                if (_ignoreOutputChanges == value) return;
                _ignoreOutputChanges = value;
            }
        }

        private bool _isActivated;
        public bool IsActivated
        {
            get
            {
                return _isActivated;
            }
            set
            {
                // The new state is pushed into each attenuator that exists before it is stored, so
                // both attenuators follow the channel's activation.
                if (_isActivated == value)
                    return;
                if (OPAAttenuator != null && OPAAttenuator.IsActivated != value) OPAAttenuator.IsActivated = value;
                if (LaserAttenuator != null && LaserAttenuator.IsActivated != value) LaserAttenuator.IsActivated = value;
                _isActivated = value;
            }
        }

        public bool CurrentOutputHasGDDPresetCalibrationPoint =>
            GddHelpers.CheckIfOutputHasGDDPresetCalibrationPoint(this, Topas);

        public bool HasOutputBeamStabilization => OutputBeamStabilizer != null && !(OutputBeamStabilizer is BeamPositioning.Dummy.DummyBeamStabilization);

        /// <summary>
        /// -1 is read as "no wavelength"; any value further than 0.0001 from it counts as set.
        /// </summary>
        public bool IsWavelengthSet =>
            Math.Abs(ActualWavelength - -1.0) > 0.0001;

        public ExternalAttenuatorViewModel ExternalAttenuatorViewModel { get; }

        public ICommand SetWavelengthCommand { get; }
        public ICommand OpenBeamSteeringCommand { get; }
        public ICommand DeleteSelectedGDDPresetCalibrationCurveCommand { get; }

        public ICommand AddNewGDDPresetCalibrationCurveCommand { get; }
        public ICommand SaveCurrentOutputAsGDDCurvePresetCommand { get; }
        public ICommand ClearCurrentOutputFromGDDPresetCurveCommand { get; }

        public ICommand ShowGDDMenuCommand { get; }
        public ICommand SetGDDCommand { get; }

        public ICommand ShowTunableOutputAttenuatorMenuCommand { get; }

        public ICommand SaveCurrentOutputAsPresetCommand { get; }

        public ICommand ShowOutputPresetsMenuCommand { get; }

        public ICommand ApplyPresetCommand { get; }

        public ICommand DeletePresetCommand { get; }

        /// <summary>
        /// Order matters: ChannelSettings must be assigned before AddEmissionShutterFromTopas reads
        /// the shutter id, OutputServices before its checkers are attached, and OPAAttenuator
        /// before the external-attenuator block decides whether to run.
        /// </summary>
        public OutputControlViewModel(Locator topas, ILogger logger, CompressorCalculator compressorCalculator,
            WavelengthSetterConfiguration wavelengthSetterConfiguration, ChannelSettings.ChannelSettings channelSettings,
            OutputConfiguration outputConfiguration)
        {
            Logger = logger;
            Topas = topas;
            ChannelSettings = channelSettings;
            OutputConfiguration = outputConfiguration;
            OutputServices = OutputControlConfigurator.ConfigureServicesData(topas, compressorCalculator, OutputConfiguration);
            OPAAttenuator = OutputControlConfigurator.ConfigureAttenuator(topas, OutputConfiguration, Logger);


            // Two separate checkers; their ErrorAdded events are logged as errors and as warnings
            // respectively.
            OutputServices.ErrorChecker = new ErrorChecker.ErrorChecker();
            OutputServices.WarningChecker = new ErrorChecker.ErrorChecker();

            OutputServices.ErrorChecker.ErrorAdded += ErrorChecker_ErrorAdded;
            OutputServices.WarningChecker.ErrorAdded += WarningChecker_ErrorAdded;

            WavelengthSetterConfiguration = wavelengthSetterConfiguration;
            // If Topas has no interactions yet this only subscribes, and the shutter and
            // wavelength range are filled in once interactions appear.
            AddEmissionShutterFromTopas();

            if (channelSettings.OutputBeamStabilizationSettings != null)
                OutputBeamStabilizer = OutputHelpers.CreateSingleChannelOutputBeamStabilization(Topas, OutputConfiguration,
                    this, logger);

            LogsUploader = MiscHelpers.ConfigureLogger(this, Topas);
            OpenBeamSteeringCommand = new RelayCommand(obj => { OpenBeamSteeringWindow(); });
            SetWavelengthCommand =
                new RelayCommand(obj =>
                {
                    OutputSetter.SetWavelengthAfterKeyStroke(this, ChannelSettings.GeneralSettings.Interaction)
                        .ConfigureAwait(false);
                });
            // The command resends the stored TargetGDDInThousands, which lets a user retry a value
            // that the property setter ignores as unchanged.
            SetGDDCommand =
                new RelayCommand(obj => { SetGDD(TargetGDDInThousands).ConfigureAwait(false); });
            DeleteSelectedGDDPresetCalibrationCurveCommand =
                new RelayCommand(obj =>
                {
                    GddHelpers.DeleteSelectedGDDPresetCalibrationCurve(this, OutputConfiguration, Topas).ConfigureAwait(true);
                });
            AddNewGDDPresetCalibrationCurveCommand =
                new RelayCommand(obj => { GddHelpers.AddNewGDDPresetCalibrationCurve(this, Topas).ConfigureAwait(true); });
            SaveCurrentOutputAsGDDCurvePresetCommand =
                new RelayCommand(obj => { GddHelpers.SaveCurrentOutputAsGDDCurvePreset(this, Topas); });
            ClearCurrentOutputFromGDDPresetCurveCommand =
                new RelayCommand(obj => { GddHelpers.ClearCurrentOutputFromGDDPresetCurve(this, Topas); });
            ShowGDDMenuCommand =
                new RelayCommand(obj => { ShowGddMenu(); });
            ShowTunableOutputAttenuatorMenuCommand = new RelayCommand(obj => ShowTunableOutputAttenuatorMenu());
            SaveCurrentOutputAsPresetCommand = new RelayCommand(obj => SaveCurrentOutputAsPreset());
            ApplyPresetCommand = new RelayCommand(ApplyPreset);
            DeletePresetCommand = new RelayCommand(DeletePreset);
            ShowOutputPresetsMenuCommand = new RelayCommand(obj => ShowOutputPresetsMenu());
            if (ChannelSettings.OutputBeamStabilizationSettings != null)
                ChannelSettings.OutputBeamStabilizationSettings.PropertyChanged += SettingsChanged;
            if (ChannelSettings.GddSettings != null)
            {
                ChannelSettings.GddSettings.PropertyChanged += SettingsChanged;
                // When GDD is tunable, the valid GDD range is refreshed every second from the
                // actual wavelength.
                if (!ChannelSettings.GeneralSettings.IsGddStatic)
                    _ = new UpdateStateHelper(TimeSpan.FromSeconds(1), UpdateGDDRange);

            }

            TopasLooper = new UpdateStateHelper(TimeSpan.FromMilliseconds(100), AdjustActualWavelength);
            // Run once at start so the flag and shutter reflect the current range and wavelength
            // before the first 100 ms poll.
            CheckIfWavelengthIsOutOfRange();
            AdjustActualWavelength();
            // This writes into the shared GeneralSettings, so a later SaveSettings stores the flag
            // as false in General.json.
            if (OPAAttenuator == null)
                ChannelSettings.GeneralSettings.HasExternalAttenuatorAnalogControl = false;
            if (ChannelSettings.GeneralSettings.HasExternalAttenuatorAnalogControl && OPAAttenuator != null)
            {
                // Missing external settings fall back to a fresh ExternalAttenuatorSettings; its
                // enable state is copied to the OPA attenuator before the change handlers take
                // over.
                var externalAttenuatorSettings =
                    ChannelSettings.ExternalAttenuatorSettings ?? new ExternalAttenuatorSettings();
                ExternalAttenuatorViewModel = new ExternalAttenuatorViewModel(externalAttenuatorSettings);
                ExternalAttenuatorViewModel.ExternalAttenuatorSettings.PropertyChanged +=
                    ExternalAttenuatorSettingsPropertyChanged;
                OPAAttenuator.IsExternalAttenuatorEnabled = ExternalAttenuatorViewModel.ExternalAttenuatorSettings.IsControlEnabled;
                ExternalAttenuatorViewModel.PropertyChanged += ExternalAttenuatorPropertyChanger;
                OPAAttenuator.ExternalAnalogControlEnable = true;
            }

            ChannelSettings.GeneralSettings.PropertyChanged += GeneralChannelSettingsChanged;
            if (ChannelSettings.GeneralSettings.OutputType.Equals("1030"))
            {
                var attenuator = new LaserAttenuator(Topas);
                LaserAttenuator = new AttenuatorViewModel(attenuator, true);
                // ResidualPower is copied only when the setting holds visible text; otherwise the
                // attenuator keeps its own value.
                if (!string.IsNullOrWhiteSpace(ChannelSettings.GeneralSettings.ResidualPower))
                    LaserAttenuator.ResidualPower = ChannelSettings.GeneralSettings.ResidualPower;
            }
        }

        private SimpleMetroWindow _presetsView;

        private SimpleMetroWindow PresetsView
        {
            get => _presetsView;
            set
            {
                if (Equals(_presetsView, value)) return;
                _presetsView = value;
            }
        }

        /// <summary>
        /// A visible window is reused; a closed or never-opened one is rebuilt with this object as
        /// its data context. Either way it is restored from minimized, shown and brought to the
        /// front.
        /// </summary>
        private void ShowOutputPresetsMenu()
        {
            if (PresetsView == null || !PresetsView.IsVisible)
            {
                var outputPresetsView = new OutputPresetsView();
                outputPresetsView.DataContext = this;
                PresetsView = new SimpleMetroWindow(outputPresetsView);
                PresetsView.Title = ChannelSettings.GeneralSettings.ChannelName + " - Presets";
            }


            PresetsView.WindowState = System.Windows.WindowState.Normal;
            PresetsView.Show();
            PresetsView.Activate();
        }

        private void DeletePreset(object preset)
        {
            // Arguments that are not an OutputPreset are ignored; the preset leaves the in-memory
            // list, and OutputPresets.json is written by SaveSettings.
            if (preset is OutputPreset outputPreset)
                ChannelSettings.OutputPresets.Remove(outputPreset);
        }

        /// <summary>
        /// Wavelength and GDD targets are stored with their setters muted, so one
        /// SetWavelengthAfterKeyStroke call sends both; a preset GDD of 3000 becomes 3 in
        /// thousands. Static settings keep their current targets, and the call is made either way.
        /// </summary>
        private async void ApplyPreset(object preset)
        {
            if (preset is OutputPreset outputPreset)
            {
                // Activation comes first so the attenuators are switched on before the preset
                // reaches them.
                if (!IsActivated) IsActivated = true;
                if (!ChannelSettings.GeneralSettings.IsWavelengthStatic)
                {
                    _ignoreWavelengthChanges = true;
                    TargetWavelength = outputPreset.Wavelength;
                    _ignoreWavelengthChanges = false;
                }

                if (!ChannelSettings.GeneralSettings.IsGddStatic)
                {
                    _ignoreGDDChanges = true;
                    TargetGDDInThousands = outputPreset.GDD / 1000;
                    _ignoreGDDChanges = false;
                }

                await OutputSetter.SetWavelengthAfterKeyStroke(this, ChannelSettings.GeneralSettings.Interaction,
                    TargetGDDInThousands).ConfigureAwait(false);

                // Blocks the calling thread for 200 ms between the output set and the attenuator
                // change.
                System.Threading.Thread.Sleep(200);

                // Transmission is applied only when the attenuator exists and is not marked
                // static.
                if (!ChannelSettings.GeneralSettings.IsPowerAttenuatorStatic && OPAAttenuator != null)
                    OPAAttenuator.Attenuator.TargetTransmission = outputPreset.AttenuatorPower;
            }
        }

        private void SaveCurrentOutputAsPreset()
        {
            // Nothing is saved when no wavelength is set or the last output set failed; without an
            // OPA attenuator the stored power is the type's default value.
            if (!IsWavelengthSet || OutputSetter.LastSetOutputResult.Failed) return;
            var output = new OutputPreset
            {
                Wavelength = ActualWavelength,
                GDD = CurrentGDD,
                AttenuatorPower = OPAAttenuator?.Attenuator.ActualTransmission ?? default
            };
            ChannelSettings.OutputPresets.Add(output);
        }

        private void GeneralChannelSettingsChanged(object sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The same condition is recomputed in three handlers. Only this one can run while
            // ExternalAttenuatorViewModel is null; the other two are its own events' handlers.
            // An error means analog control is on and enabled but the device is not connected.
            ExternalAttenuatorHasErrors = ChannelSettings.GeneralSettings.HasExternalAttenuatorAnalogControl
                                          && ExternalAttenuatorViewModel != null
                                          && ExternalAttenuatorViewModel.ExternalAttenuatorSettings.IsControlEnabled &&
                                          !ExternalAttenuatorViewModel.ExternalAttenuatorIsConnected;
        }

        private void ExternalAttenuatorPropertyChanger(object sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only OPAAttenuatorValue changes are forwarded, as the OPA attenuator's target
            // transmission; every property change recomputes the error flag.
            if (e.PropertyName.Equals(nameof(ExternalAttenuatorViewModel.OPAAttenuatorValue)))
            {
                OPAAttenuator.TargetTransmission = ExternalAttenuatorViewModel.OPAAttenuatorValue;
            }

            ExternalAttenuatorHasErrors = ChannelSettings.GeneralSettings.HasExternalAttenuatorAnalogControl
                                          && ExternalAttenuatorViewModel.ExternalAttenuatorSettings.IsControlEnabled &&
                                          !ExternalAttenuatorViewModel.ExternalAttenuatorIsConnected;
        }

        private void ExternalAttenuatorSettingsPropertyChanged(object sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            ExternalAttenuatorHasErrors = ChannelSettings.GeneralSettings.HasExternalAttenuatorAnalogControl
                                          && ExternalAttenuatorViewModel.ExternalAttenuatorSettings.IsControlEnabled &&
                                          !ExternalAttenuatorViewModel.ExternalAttenuatorIsConnected;
            // The enable flag is forwarded only for events raised by the settings object; after
            // that, every settings change is written to ExternalAttenuatorControl.json in the
            // channel's interaction folder.
            if (e.PropertyName.Equals(nameof(ExternalAttenuatorSettings.IsControlEnabled)) && sender is ExternalAttenuatorSettings)
            {
                OPAAttenuator.IsExternalAttenuatorEnabled = ExternalAttenuatorViewModel.ExternalAttenuatorSettings.IsControlEnabled;
            }

            FileSystemHelpers.AtomicWriteAllText(
                Path.Combine(OutputConfiguration.ConfigurationFilePaths.ChannelsFolder,
                    ChannelSettings.GeneralSettings.Interaction,
                    "ExternalAttenuatorControl.json"),
                JsonConvert.SerializeObject(ExternalAttenuatorViewModel.ExternalAttenuatorSettings,
                    Formatting.Indented));
        }


        private bool _ignoreGDDChanges;

        /// <summary>
        /// _ignoreGDDChanges doubles as a busy flag: it is raised for the whole call and lowered in
        /// finally, so a TargetGDDInThousands change made meanwhile is stored but not sent. Nothing
        /// is sent unless a wavelength is set, the setter is idle, output changes are not ignored
        /// and the last set did not fail. Exceptions are logged, not thrown.
        /// </summary>
        private async Task SetGDD(double targetGDD)
        {
            if (_ignoreGDDChanges)
                return;
            try
            {
                _ignoreGDDChanges = true;
                if (!IsWavelengthSet ||
                    OutputSetter.IsWorking
                    || IgnoreOutputChanges || !IsWavelengthSet
                    || OutputSetter.LastSetOutputResult.Failed)
                {
                    return;
                }

                // The target is checked, in the full units it is sent in, against compressor
                // positions at the current actual wavelength. An unreachable value is dropped with
                // no message.
                bool validGDD = OutputServices.CompressorCalculator.CalculateDispersionPositions(
                    ChannelSettings.GeneralSettings.Interaction,
                    ActualWavelength, targetGDD * 1000).IsSuccess;
                if (!validGDD)
                {
                    return;
                }


                // StartNew with an async lambda yields a task of a task; Unwrap makes the await
                // wait for OutputSetter.SetGDD to finish rather than only to start.
                await Task.Factory.StartNew(async () =>
                {
                    return await OutputSetter.SetGDD(new DispersionData { GDD = targetGDD * 1000 }, this);
                }).Unwrap();
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
            }
            finally
            {
                _ignoreGDDChanges = false;
            }
        }

        /// <summary>
        /// Stores the target with SetGDD muted, so the value is shown but nothing is sent.
        /// </summary>
        public void SetTargetGDDButDontChangeActual(double gdd)
        {
            _ignoreGDDChanges = true;
            TargetGDDInThousands = gdd;
            _ignoreGDDChanges = false;
        }

        /// <summary>
        /// "IDL" copies the idler wavelength and "SIG" the signal wavelength; any other interaction
        /// keeps the current value, so the poll never moves such a channel's ActualWavelength.
        /// </summary>
        private void AdjustActualWavelength() =>
            ActualWavelength = ChannelSettings.GeneralSettings.Interaction switch
            {
                "IDL" => Topas.OutputControlViewModel.OpticalOutput.IdlerWavelength,
                "SIG" => Topas.OutputControlViewModel.OpticalOutput.SignalWavelength,
                _ => ActualWavelength
            };

        /// <summary>
        /// Handles events from both the GDD and the beam stabilization settings; each file is
        /// written only when the sender's type or the property name matches its settings object.
        /// </summary>
        private void SettingsChanged(object sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is GddSettings || e.PropertyName.Equals(nameof(ChannelSettings.GddSettings)))
                FileSystemHelpers.AtomicWriteAllText(
                    Path.Combine(OutputConfiguration.ConfigurationFilePaths.ChannelsFolder,
                        ChannelSettings.GeneralSettings.Interaction,
                        "GDDSettings.json"),
                    JsonConvert.SerializeObject(ChannelSettings.GddSettings, Formatting.Indented));
            if (sender is OutputBeamStabilizationSettings || e.PropertyName.Equals(nameof(ChannelSettings.OutputBeamStabilizationSettings)))
                FileSystemHelpers.AtomicWriteAllText(
                    Path.Combine(OutputConfiguration.ConfigurationFilePaths.ChannelsFolder,
                        ChannelSettings.GeneralSettings.Interaction, "BeamSteeringSettings.json"),
                    JsonConvert.SerializeObject(ChannelSettings.OutputBeamStabilizationSettings, Formatting.Indented));
        }

        /// <summary>
        /// Writes all five channel files under ChannelsFolder, in a subfolder named after the
        /// interaction.
        /// </summary>
        public void SaveSettings()
        {
            FileSystemHelpers.AtomicWriteAllText(
                Path.Combine(OutputConfiguration.ConfigurationFilePaths.ChannelsFolder,
                    ChannelSettings.GeneralSettings.Interaction,
                    "GDDSettings.json"),
                JsonConvert.SerializeObject(ChannelSettings.GddSettings, Formatting.Indented));

            FileSystemHelpers.AtomicWriteAllText(
                Path.Combine(OutputConfiguration.ConfigurationFilePaths.ChannelsFolder,
                    ChannelSettings.GeneralSettings.Interaction, "BeamSteeringSettings.json"),
                JsonConvert.SerializeObject(ChannelSettings.OutputBeamStabilizationSettings, Formatting.Indented));

            FileSystemHelpers.AtomicWriteAllText(
                Path.Combine(OutputConfiguration.ConfigurationFilePaths.ChannelsFolder,
                    ChannelSettings.GeneralSettings.Interaction, "General.json"),
                JsonConvert.SerializeObject(ChannelSettings.GeneralSettings, Formatting.Indented));


            // Prefers the settings held by ExternalAttenuatorViewModel, which the change handler
            // above also persists; falls back to the channel's own settings when no view model was
            // created.
            FileSystemHelpers.AtomicWriteAllText(
                Path.Combine(OutputConfiguration.ConfigurationFilePaths.ChannelsFolder,
                    ChannelSettings.GeneralSettings.Interaction,
                    "ExternalAttenuatorControl.json"), JsonConvert.SerializeObject(ExternalAttenuatorViewModel?.ExternalAttenuatorSettings ?? ChannelSettings.ExternalAttenuatorSettings, Formatting.Indented));

            FileSystemHelpers.AtomicWriteAllText(
                Path.Combine(OutputConfiguration.ConfigurationFilePaths.ChannelsFolder,
                    ChannelSettings.GeneralSettings.Interaction, "OutputPresets.json"),
                JsonConvert.SerializeObject(ChannelSettings.OutputPresets, Formatting.Indented));
        }

        private void ShowTunableOutputAttenuatorMenu()
        {
            // Shows the external attenuator view as a pop-up on the main window, bound to
            // ExternalAttenuatorViewModel, which is assigned only when the constructor set up
            // external analog control.
            MainWindow._AddVisualChild(popUpControl.showControl(new ExternalAttenuatorView
            { DataContext = ExternalAttenuatorViewModel }));
        }

        private void ShowGddMenu()
        {
            // Preset curves are reloaded before the GDD pop-up opens, so its list matches the
            // compressor calculator.
            UpdateAvailableGDDPresets();
            MainWindow._AddVisualChild(
                popUpControl.showControl(new GDDControlView { DataContext = this }));
        }

        /// <summary>
        /// The active curve's type is kept across the reload when a curve of that type is still
        /// offered; otherwise the active curve becomes null.
        /// </summary>
        public void UpdateAvailableGDDPresets()
        {
            var activeGDDPreset = ChannelSettings.GddSettings.ActiveGDDPresetCalibrationCurve;
            ChannelSettings.GddSettings.AvailableGDDPresetCurves =
                OutputServices.CompressorCalculator.GetAvailableGDDPresetCurves(ChannelSettings.GeneralSettings
                    .Interaction);
            ChannelSettings.GddSettings.ActiveGDDPresetCalibrationCurve = ChannelSettings.GddSettings.AvailableGDDPresetCurves
                .FirstOrDefault(x => x.Type.Equals(activeGDDPreset))?.Type;
        }


        private SimpleMetroWindow _beamSteeringWindow;
        /// <summary>
        /// True while CheckForTopasConnection is attached, so repeated calls attach it only once.
        /// </summary>
        private bool _subscribed;

        private SimpleMetroWindow BeamSteeringWindow
        {
            get => _beamSteeringWindow;
            set
            {
                if (Equals(_beamSteeringWindow, value)) return;
                _beamSteeringWindow = value;
            }
        }

        /// <summary>
        /// Same window reuse as the presets menu; the view binds to OutputBeamStabilizer.
        /// </summary>
        private void OpenBeamSteeringWindow()
        {
            if (BeamSteeringWindow == null || !BeamSteeringWindow.IsVisible)
            {
                var output = new OutputBeamStabilizationSingleChannelView();
                output.DataContext = OutputBeamStabilizer;
                BeamSteeringWindow = new SimpleMetroWindow(output);
                BeamSteeringWindow.Title = ChannelSettings.GeneralSettings.ChannelName + " - Beam Steering";
            }


            BeamSteeringWindow.WindowState = System.Windows.WindowState.Normal;
            BeamSteeringWindow.Show();
            BeamSteeringWindow.Activate();
        }

        /// <summary>
        /// Returns early when Topas or its output view model is missing. With no interactions yet
        /// it subscribes once and lets CheckForTopasConnection call it again. An EmissionShutterId
        /// of -1 leaves EmissionShutter unchanged.
        /// </summary>
        private void AddEmissionShutterFromTopas()
        {
            if (Topas?.OutputControlViewModel is null)
                return;

            if (Topas.OutputControlViewModel.PossibleInteractions is null ||
                Topas.OutputControlViewModel.PossibleInteractions.Count == 0)
            {
                if (_subscribed) return;
                _subscribed = true;
                Topas.OutputControlViewModel.PropertyChanged += CheckForTopasConnection;
                return;
            }

            if (ChannelSettings.GeneralSettings.EmissionShutterId != -1)
                EmissionShutter = Topas.ShuttersViewModel.Shutters.FirstOrDefault(x =>
                    x.Index == ChannelSettings.GeneralSettings.EmissionShutterId);
            WavelengthRange = WavelengthHelper.UpdateWavelengthRange(Topas, ChannelSettings, WavelengthRange);
        }

        /// <summary>
        /// Waits for the first change after which interactions are present, then detaches and
        /// clears _subscribed before retrying the shutter and range setup.
        /// </summary>
        private void CheckForTopasConnection(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (Topas?.OutputControlViewModel?.PossibleInteractions is not null &&
                Topas.OutputControlViewModel.PossibleInteractions.Count > 0)
            {
                Topas.OutputControlViewModel.PropertyChanged -= CheckForTopasConnection;
                _subscribed = false;
                AddEmissionShutterFromTopas();
            }
        }

        private void WarningChecker_ErrorAdded(object sender, ErrorAddedEventArgs e)
        {
            Logger.Warning(e.ErrorMessage);
        }

        private void ErrorChecker_ErrorAdded(object sender, ErrorAddedEventArgs e)
        {
            Logger.Error(e.ErrorMessage);
        }

        /// <summary>
        /// Hands out TargetWavelengthToSet, not TargetWavelength.
        /// </summary>
        double IBeamViewModelInjection.GetCurrentTargetWavelength()
            => TargetWavelengthToSet;

        public bool GetIsShutterOpen()
        {
            // False when any link in the chain is null or no shutter is marked as main.
            return Topas?.ShuttersViewModel?.Shutters?.FirstOrDefault(d => d.IsMainShutter)?.IsOpen ?? false;
        }

        public override string ToString()
        {
            // Any text rendering of this object shows the channel name.
            return ChannelSettings.GeneralSettings.ChannelName;
        }

        #region IDisposable Support
        private bool _disposedValue = false;
        /// <summary>
        /// Runs once; later calls stop at the guard. Beam stabilization is stopped inside its own
        /// try, so a failure there is logged and the uploader, OPA attenuator and wavelength poller
        /// are still disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposedValue)
            {
                return;
            }
            if (disposing)
            {
                try
                {
                    OutputBeamStabilizer?.StopOptimizations();
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Failed stopping beam stabilization");
                }


                LogsUploader.Dispose();
                OPAAttenuator?.Dispose();
                TopasLooper.Dispose();
            }


            _disposedValue = true;
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
