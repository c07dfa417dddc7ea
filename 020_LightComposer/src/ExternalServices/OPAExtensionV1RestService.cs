/*
 * Exposes the device over REST by turning each call into reads and writes on one DeviceViewModel
 * given at construction. Pump laser calls go through the Topas laser view model and laser service,
 * and each per-channel call first resolves its channel id string with GetOutputControlByChannelId.
 * Pump laser commands validate inside a local Impl function whose ActionResult goes to
 * ThrowWebFaultIfNotOk, while channel methods throw ArgumentException or
 * ArgumentOutOfRangeException for unknown channels, fixed settings or bad values. Output changes
 * are trial-checked first and answer CanNot if that check fails.
 */
using LightComposer.LightComposerSharedStuff.src.DataServices;
using System;
using System.Linq;
using System.ServiceModel.Web;
using LightComposer.Device;
using LightComposer.Device.Helpers.LaserHelpers;
using LightComposer.ErrorChecker;
using LightComposer.OutputControl.ChannelSettings;
using LightComposer.OutputControl;
using LightComposer.Setters.OutputSetter.Models;
using QuadrantsBeamPositioning.Beam;
using LightComposer.Setters.OutputSetter;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Text;
using ExternalServices.ExternalServicesV1;

namespace LightComposer.ExternalServices
{
    /// <summary>
    /// Single instance mode means one service object, and so one DeviceViewModel, serves every
    /// request. UseSynchronizationContext = false lets calls run on WCF worker threads instead of
    /// being marshalled to a captured context. Exception details are included in the faults
    /// returned to clients.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true, UseSynchronizationContext = false)]
    public class OPAExtensionV1RestService : ILightComposerAPIHelpPageHiddenInterface, ILightComposerChannelServices, ILightComposerV1MainServices
    {
        /// <summary>
        /// Shared device state that every endpoint reads or changes; it is set only in the
        /// constructor.
        /// </summary>
        private DeviceViewModel DeviceViewModel { get; }

        public OPAExtensionV1RestService(DeviceViewModel deviceViewModel)
        {
            DeviceViewModel = deviceViewModel;
        }

        /// <summary>
        /// Device-wide status is assembled by OutputHelpers.GetStatus from the Topas, all output
        /// controls and the device-level output setter.
        /// </summary>
        public NewDeviceOutputData GetStatus()
        {
            return OutputControl.OutputHelpers.GetStatus(DeviceViewModel.Topas, DeviceViewModel.OutputControls,
                DeviceViewModel.DeviceServices.OutputSetter);
        }

        /// <summary>
        /// Only one Impl path issues a command: it selects the matching preset and executes it.
        /// Every other path returns early with OK or an error.
        /// </summary>
        public ActionResult TurnOnPumpLaser()
        {
            // The checks live in a local function so every early return passes through
            // ThrowWebFaultIfNotOk in a single place.
            return ActionResultExtensions.ThrowWebFaultIfNotOk(Impl());

            ActionResult Impl()
            {
                // If the laser is already judged ready, nothing is changed, even when the
                // connection or preset checks below would fail.
                if (LaserCheckers.DecidePumpLaserIsReady(DeviceViewModel.Topas))
                {
                    return ActionResult.OKResult;
                }

                if (!DeviceViewModel.Topas.LaserControlViewModel.IsConnected)
                {
                    return new ErrorActionResult("No connection to pump laser");
                }

                // The preset name comes from the current optical configuration, so switching
                // configuration can change which preset is required.
                var requiredPreset = DeviceViewModel.Topas.EditorViewModel.OpticalConfiguration.RequiredPumpConfiguration;
                if (String.IsNullOrWhiteSpace(requiredPreset))
                {
                    return new ErrorActionResult("Required laser preset is not configured for current optical configuration. Consult support@vendor.example");
                }

                // Matching ignores case and surrounding spaces on both sides, so a required " Main
                // " matches a preset named "main".
                var foundPresets = DeviceViewModel.Topas.LaserControlViewModel.Presets.Where(d => d.Name.ToLowerInvariant().Trim() == requiredPreset.ToLowerInvariant().Trim()).ToList();
                // Zero matches and more than one match are both errors, and both list every
                // available preset name so the mismatch can be seen.
                if (foundPresets.Count == 0)
                {
                    return new ErrorActionResult("Required laser preset is" + requiredPreset + " has not been found in available laser presets. Available presets are: " +
                    String.Join(", ", DeviceViewModel.Topas.LaserControlViewModel.Presets.Select(d => d.Name)) + ". Consult support@vendor.example");
                }

                if (foundPresets.Count > 1)
                {
                    return new ErrorActionResult("Required laser preset is" + requiredPreset + "and matches multiple available laser presets. Available presets are: " +
                                                 String.Join(", ", DeviceViewModel.Topas.LaserControlViewModel.Presets.Select(d => d.Name)) + ". Consult support@vendor.example");
                }
                
                // Skips re-executing when the matched preset is already selected and the laser
                // reports Ready, which avoids restarting a laser that is already in the wanted
                // state.
                if (DeviceViewModel.Topas.LaserControlViewModel.FullState.SelectedPresetIndex == foundPresets.Single().PresetIndex && DeviceViewModel.Topas.LaserControlViewModel.FullState.ActualStatus == BasicLaserInterface.LaserStatus.Ready)
                {
                    return ActionResult.OKResult;
                }

                // The preset must be selected before ExecutePreset, which acts on SelectedPreset.
                DeviceViewModel.Topas.LaserControlViewModel.SelectedPreset =  foundPresets.Single();
                DeviceViewModel.Topas.LaserControlViewModel.ExecutePreset();

                return ActionResult.OKResult;
            }
        }

        /// <summary>
        /// Standby needs only a connection; no status or preset is checked first.
        /// </summary>
        public ActionResult StandbyPumpLaser()
        {
            return ActionResultExtensions.ThrowWebFaultIfNotOk(Impl());

            ActionResult Impl()
            {
                if (!DeviceViewModel.Topas.LaserControlViewModel.IsConnected)
                {
                    return new ErrorActionResult("No connection to pump laser");
                }

                DeviceViewModel.Topas.LaserControlViewModel.GoToStandby();

                return ActionResult.OKResult;
            }
        }

        /// <summary>
        /// The divider is checked before the connection, so 0 or a negative value is rejected even
        /// when the laser is offline.
        /// </summary>
        public ActionResult SetPulsePicker(int pulsePicker)
        {
            return ActionResultExtensions.ThrowWebFaultIfNotOk(Impl(pulsePicker));

            ActionResult Impl(int picker)
            {
                if (picker < 1)
                {
                    return new ErrorActionResult("Invalid pulse picker value. Should be positive integer.");
                }
                
                if (!DeviceViewModel.Topas.LaserControlViewModel.IsConnected)
                {
                    return new ErrorActionResult("No connection to pump laser");
                }

                DeviceViewModel.Topas.ServicesProvider.LaserService.SetPulsePickerDivider(picker);

                return ActionResult.OKResult;
            }
        }

        /// <summary>
        /// Unlike GetPumpLaserAttenuator, this queries the laser service for a fresh status instead
        /// of reading the view model's cached state.
        /// </summary>
        public PumpLaserData GetPumpLaserStatus()
        {
            var status = DeviceViewModel.Topas.ServicesProvider.LaserService.GetStatus();
            
            // IsInTransitionalState is true only for the Warming_Up, Standby and Shutdown
            // statuses. Readiness itself comes from LaserCheckers, not from this status.
            return new PumpLaserData
            {
                IsInTransitionalState = status.ActualStatus == BasicLaserInterface.LaserStatus.Warming_Up ||
                           status.ActualStatus == BasicLaserInterface.LaserStatus.Standby ||
                           status.ActualStatus == BasicLaserInterface.LaserStatus.Shutdown,
                IsPumpLaserReady = LaserCheckers.DecidePumpLaserIsReady(DeviceViewModel.Topas),
                PulsePickerDivider = status.PulsePickerDivider,
                State = status.ActualStatus.ToString()
            };
        }

        public double GetPumpLaserAttenuator()
        {
            var lasercontrolViewModel = DeviceViewModel.Topas.LaserControlViewModel;
            // Reads the FullState held by the laser view model, so the value is as current as that
            // state's last update.
            var status = lasercontrolViewModel.FullState;
            return status.AttenuatorPercentage;
        }

        public ActionResult SetPumpLaserAttenuator(int percentage)
        {
            return ActionResultExtensions.ThrowWebFaultIfNotOk(Impl(percentage));

            ActionResult Impl(int value)
            {
                // Bounds are inclusive: 0 and 100 are accepted, while 101 or -1 returns an error.
                if (value < 0 || value > 100)
                {
                    return new ErrorActionResult("Invalid attenuator percentage. Should be between 0 and 100.");
                }

                DeviceViewModel.Topas.ServicesProvider.LaserService.SetAttenuatorPercentage(value);
                return ActionResult.OKResult;
            }
        }

        /// <summary>
        /// Order matters here: static channels are refused first, then out-of-range wavelengths,
        /// then a trial calculation. Only after all three pass is the output setter started.
        /// </summary>
        public CanSetOutputData PutWavelength(NewWavelengthData data, string channelId)
        {
            var channel = GetOutputControlByChannelId(channelId);
            if (channel.ChannelSettings.GeneralSettings.IsWavelengthStatic)
            {
                throw new ArgumentException($"Channel with id: {channelId} wavelength can't be changed");
            }

            // Both range ends are accepted. For a range of 700 to 1000, a request of 1000 passes
            // and 1000.1 throws.
            if (channel.WavelengthRange.From > data.Wavelength || channel.WavelengthRange.To < data.Wavelength)
            {
                throw new ArgumentOutOfRangeException(nameof(data), "Wavelength is out of range");
            }

            // Only the wavelength is filled in, so other SetOutputInputs fields keep their
            // defaults for this request.
            var input = new SetOutputInputs { Wavelength = data.Wavelength };

            // The calculation runs with the channel's interaction and current GDD. A failed
            // calculation answers CanNot without touching the hardware.
            if (!OutputHelpers.CalculateOutput(input, DeviceViewModel.Topas,
                DeviceViewModel.DeviceServices.CompressorCalculator, channel.ChannelSettings.GeneralSettings.Interaction, channel.CurrentGDD).IsSuccess)
            {
                return CanSetOutputData.CanNot;
            }

            channel.OutputSetter.SetOutput(input, channel).ConfigureAwait(continueOnCapturedContext: true);
            return CanSetOutputData.Can;
        }

        public double GetWavelength(string channelId)
        {
            var channel = GetOutputControlByChannelId(channelId);
            return channel.ActualWavelength;
        }

        public double GetGDD(string channelId)
        {
            var channel = GetOutputControlByChannelId(channelId);
            return channel.CurrentGDDInThousands;
        }

        /// <summary>
        /// GDD changes are refused for static channels and answer CanNot when CheckCanSetGDD
        /// rejects the data.
        /// </summary>
        public CanSetOutputData PutGDD(DispersionData data, string channelId)
        {
            var channel = GetOutputControlByChannelId(channelId);
            if (channel.ChannelSettings.GeneralSettings.IsGddStatic)
            {
                throw new ArgumentException($"Channel with id: {channelId} GDD can't be changed");
            }

            if (!channel.CheckCanSetGDD((data)))
            {
                return CanSetOutputData.CanNot;
            }

            // The target is stored in thousands, so a requested GDD of 5000 is stored as 5. This
            // is the same scale that GetGDD reads through CurrentGDDInThousands.
            channel.SetTargetGDDButDontChangeActual(data.GDD / 1000);

            DeviceViewModel.DeviceServices.OutputSetter.SetGDD(data, channel).ConfigureAwait(continueOnCapturedContext: true);
            return CanSetOutputData.Can;
        }

        /// <summary>
        /// Unlike PutWavelength, no static-setting or wavelength-range check is made here. The
        /// trial calculation is the only gate before setting.
        /// </summary>
        public CanSetOutputData PutWavelengthWithGDD(WavelengthAndDispersionData data, string channelId)
        {
            var channel = GetOutputControlByChannelId(channelId);
            // SuppliedValue logic tells the calculation to use the GDD from the request, together
            // with the supplied specific offset.
            var input = new SetOutputInputs
            {
                GDD = data.GDD,
                Wavelength = data.Wavelength,
                SpecificGDDOffset = data.SpecificGDDOffset,
                SpecificInteraction = String.Empty,
                GDDLogic = SetOutputInputs.GddSetLogic.SuppliedValue
            };

            if (!OutputHelpers.CalculateOutput(input, DeviceViewModel.Topas,
                DeviceViewModel.DeviceServices.CompressorCalculator, channel.ChannelSettings.GeneralSettings.Interaction, channel.CurrentGDD).IsSuccess)
            {
                return CanSetOutputData.CanNot;
            }

            channel.OutputSetter.SetOutput(input, channel).ConfigureAwait(continueOnCapturedContext: true);
            return CanSetOutputData.Can;
        }

        /// <summary>
        /// Rejects both channels whose attenuator is marked static and channels with no attenuator
        /// object, so the property reads below never dereference null.
        /// </summary>
        public double GetTargetAttenuatorPercentage(string channelId)
        {
            var channel = GetOutputControlByChannelId(channelId);
            if (channel.ChannelSettings.GeneralSettings.IsPowerAttenuatorStatic || channel.OPAAttenuator == null)
            {
                throw new ArgumentException($"Channel with id: {channelId} don't have attenuator control");
            }
                
            return channel.OPAAttenuator.TargetTransmission;
        }

        /// <summary>
        /// Writes only the target transmission; ActualTransmission is read separately by
        /// GetActualAttenuatorPercentage.
        /// </summary>
        public ActionResult SetTargetAttenuatorPercentage(AttenuatorData attenuatorData, string channelId)
        {
            var channel = GetOutputControlByChannelId(channelId);
            if (channel.ChannelSettings.GeneralSettings.IsPowerAttenuatorStatic || channel.OPAAttenuator == null)
            {
                throw new ArgumentException($"Channel with id: {channelId} attenuator value can't be changed");
            }

            channel.OPAAttenuator.TargetTransmission = attenuatorData.AttenuatorPercentage;
            return ActionResult.OKResult;
        }

        public double GetActualAttenuatorPercentage(string channelId)
        {
            var channel = GetOutputControlByChannelId(channelId);
            if (channel.ChannelSettings.GeneralSettings.IsPowerAttenuatorStatic || channel.OPAAttenuator == null)
            {
                throw new ArgumentException($"Channel with id: {channelId} don't have attenuator control");
            }

            return channel.OPAAttenuator.ActualTransmission;
        }

        /// <summary>
        /// Returns the emission shutter's IsOpen flag; an unknown channel id throws before the
        /// shutter is read.
        /// </summary>
        public bool GetShutterState(string channelId)
        {
            var channel = GetOutputControlByChannelId(channelId);
            return channel.EmissionShutter.IsOpen;
        }

        /// <summary>
        /// Returns OK whenever SetShutterState returns; an unknown channel surfaces as the
        /// ArgumentException from the lookup.
        /// </summary>
        public ActionResult OpenShutter(string channelId)
        {
            SetShutterState(channelId, true);
            return ActionResult.OKResult;
        }

        public ActionResult CloseShutter(string channelId)
        {
            SetShutterState(channelId, false);
            return ActionResult.OKResult;
        }

        /// <summary>
        /// Shared by OpenShutter and CloseShutter, which differ only in the flag they pass.
        /// </summary>
        private void SetShutterState(string channelId, bool toOpen)
        {
            var channel = GetOutputControlByChannelId(channelId);
            channel.EmissionShutter.IsOpen = toOpen;
        }

        /// <summary>
        /// Each range is filled only when it applies, so a caller can receive neither range, only
        /// the wavelength range, or both.
        /// </summary>
        public ChannelRanges GetChannelRange(string channelId)
        {
            var channel = GetOutputControlByChannelId(channelId);
            var ranges = new ChannelRanges();
            if (!channel.ChannelSettings.GeneralSettings.IsWavelengthStatic)
            {
                ranges.WavelengthRange = new Range()
                {
                    Max = channel.WavelengthRange.To,
                    Min = channel.WavelengthRange.From
                };
            }

            // A GDD range is reported only when the display range is non-empty, a wavelength has
            // been set and GDD is adjustable. Otherwise the result keeps whatever the wavelength
            // step filled in.
            if (channel.ValidGDDRangeForDisplay.IsEmpty || !channel.IsWavelengthSet || channel.ChannelSettings.GeneralSettings.IsGddStatic)
            {
                return ranges;
            }

            ranges.GDDRange = new Range()
            {
                Max = channel.ValidGDDRangeForDisplay.To,
                Min = channel.ValidGDDRangeForDisplay.From
            };

            return ranges;
        }

        /// <summary>
        /// Static-wavelength channels get an empty PresetsData rather than an error.
        /// </summary>
        public PresetsData GetPresets(string channelId)
        {
            var channel = GetOutputControlByChannelId(channelId);
            var presetsData = new PresetsData();
            if (!channel.ChannelSettings.GeneralSettings.IsWavelengthStatic)
            {
                // Refreshes the available presets before they are copied, so the list reflects the
                // channel's current state.
                channel.UpdateAvailableGDDPresets();
                foreach (var preset in channel.ChannelSettings.GddSettings.AvailableGDDPresetCurves)
                {
                    var presetData = new GDDPresetData
                    {
                        Type = preset.Type,
                        BaseType = preset.BaseType,
                        Description = preset.Description,
                        OutputRange = preset.OutputRange
                    };
                    presetsData.GDDPreset.Add(presetData);
                }
            }

            return presetsData;
        }

        public CanSetOutputData PutWavelengthWithGDDPreset(WavelengthWithDispersionPresetData data, string channelId)
        {
            return CanSetOutputData.Can;
        }

        public CanSetOutputData PutGDDByPreset(DispersionPresetSelectionData data)
        {
            return CanSetOutputData.Can;
        }

        /// <summary>
        /// Fails for channels without beam stabilization. Otherwise it returns OK as soon as
        /// StartOptimizeOnce returns.
        /// </summary>
        public ActionResult PutCenterBeam(string channelId)
        {
            var channel = GetOutputControlByChannelId(channelId);
            if (!channel.HasOutputBeamStabilization)
            {
                throw new ArgumentException($"Channel with id: {channelId} don't have beam steering");
            }
            channel.OutputBeamStabilizer.StartOptimizeOnce();
            return ActionResult.OKResult;
        }

        /// <summary>
        /// Availability is judged here by the wavelength-static flag, not by
        /// HasOutputBeamStabilization as in PutCenterBeam.
        /// </summary>
        public OutputBeamStabilizationSettings GetOutputBeamStabilizationSettings(string channelId)
        {
            var channel = GetOutputControlByChannelId(channelId);
            if (channel.ChannelSettings.GeneralSettings.IsWavelengthStatic)
            {
                throw new ArgumentException($"Channel with id: {channelId} does not have beam steering");
            }
            
            return channel.ChannelSettings.OutputBeamStabilizationSettings;
        }

        public AutoBeamSteeringData SetAutoBeamCentering(AutoBeamSteeringData autoBeamSteeringData, string channelId)
        {
            var channel = GetOutputControlByChannelId(channelId);
            if (channel.ChannelSettings.GeneralSettings.IsWavelengthStatic)
            {
                throw new ArgumentException($"Channel with id: {channelId} does not have beam steering");
            }
            // A null request body, or a null flag, enables auto centering. The response echoes the
            // value read back from the settings.
            channel.ChannelSettings.OutputBeamStabilizationSettings.IsEnabled = autoBeamSteeringData?.AutoBeamSteeringIsEnabled ?? true;
            return new AutoBeamSteeringData
            {
                AutoBeamSteeringIsEnabled = channel.ChannelSettings.OutputBeamStabilizationSettings.IsEnabled
            };
        }

        public AutoBeamSteeringData GetAutoBeamCentering(string channelId)
        {
            var channel = GetOutputControlByChannelId(channelId);
            if (channel.ChannelSettings.GeneralSettings.IsWavelengthStatic)
            {
                throw new ArgumentException($"Channel with id: {channelId} does not have beam steering");
            }
            
            return new AutoBeamSteeringData
            {
                AutoBeamSteeringIsEnabled = channel.ChannelSettings.OutputBeamStabilizationSettings.IsEnabled
            };
        }

        /// <summary>
        /// The stabilizer must be a DualBeamViewModel and the channel must report beam
        /// stabilization, otherwise an ArgumentException is thrown.
        /// </summary>
        public double GetQuadrantsExternalTriggerDelay(string channelId)
        {
            var channel = GetOutputControlByChannelId(channelId);
            // The type test comes first and || short-circuits, so quadrantsBeamStabilizer is
            // always assigned when the return is reached.
            if (!(channel.OutputBeamStabilizer is DualBeamViewModel quadrantsBeamStabilizer) || !channel.HasOutputBeamStabilization)
            {
                throw new ArgumentException($"Channel with id: {channelId} don't have beam steering");
            }
            return quadrantsBeamStabilizer.ExternalTriggerDelay;
        }

        public CanSetOutputData PutQuadrantsExternalTriggerDelay(double delay, string channelId)
        {
            var channel = GetOutputControlByChannelId(channelId);
            if (!(channel.OutputBeamStabilizer is DualBeamViewModel quadrantsBeamStabilizer) || !channel.HasOutputBeamStabilization)
            {
                throw new ArgumentException($"Channel with id: {channelId} don't have beam steering");
            }

            // Accepted delays run from 0.01 to 300 inclusive. The range is checked only after the
            // channel's stabilizer type has been confirmed.
            if (delay < 0.01 || delay > 300)
            {
                throw new ArgumentOutOfRangeException(nameof(delay), "Range is out of range");
            }
            quadrantsBeamStabilizer.ExternalTriggerDelay = delay;
            return new CanSetOutputData { CanSet = true };
        }

        /// <summary>
        /// Both axes of the chosen mirror are range-checked before either motor is moved. A bad Y
        /// position therefore leaves X where it was and answers CanSet = false.
        /// </summary>
        public CanSetOutputData MoveBeamMirror(BeamMirrorPosition mirrorPosition, string channelId)
        {
            var channel = GetOutputControlByChannelId(channelId);
            var quadrantsBeamStabilizer = channel.OutputBeamStabilizer as DualBeamViewModel;
            // The null test covers both a missing stabilizer and one of another type, because as
            // yields null in either case.
            if (quadrantsBeamStabilizer == null || !channel.HasOutputBeamStabilization)
            {
                throw new ArgumentException($"Channel with id: {channelId} don't have beam steering");
            }
            if (!quadrantsBeamStabilizer.Stages[mirrorPosition.MirrorId].XAxisPositioner.Motor.IsPositionInRange(mirrorPosition.X))
            {
                return new CanSetOutputData { CanSet = false };
            }
            if (!quadrantsBeamStabilizer.Stages[mirrorPosition.MirrorId].YAxisPositioner.Motor.IsPositionInRange(mirrorPosition.Y))
            {
                return new CanSetOutputData { CanSet = false };
            }
            // Moves are issued X then Y, and only after both positions have passed
            // IsPositionInRange.
            quadrantsBeamStabilizer.Stages[mirrorPosition.MirrorId].XAxisPositioner.Motor.TrySetPosition(mirrorPosition.X);
            quadrantsBeamStabilizer.Stages[mirrorPosition.MirrorId].YAxisPositioner.Motor.TrySetPosition(mirrorPosition.Y);

            return new CanSetOutputData { CanSet = true };
        }

        /// <summary>
        /// Returns null when the process main module is unavailable.
        /// </summary>
        public DeviceGeneralInfo GetGeneralInfo()
        {
            var MyAssembly = Process.GetCurrentProcess().MainModule;
            if (MyAssembly == null)
            {
                return null;
            }

            // Parsing into Version reformats the file version string. A file version not in dotted
            // numeric form makes the Version constructor throw.
            string versionInfoStr = new Version(FileVersionInfo.GetVersionInfo(MyAssembly.FileName).FileVersion).ToString();
            return new DeviceGeneralInfo
            {
                ApplicationVersion = versionInfoStr,
                HasOutputBeamStabilization = DeviceViewModel.OutputControls.Any(x => x.HasOutputBeamStabilization),
                SN = DeviceViewModel.DeviceConfiguration.DeviceConfigurationInfo.SerialNumber
            };
        }

        /// <summary>
        /// Fills the decoded template's ###main###, ###beam### and ###pumplaser### placeholders
        /// with help URLs on the loopback host. The URLs use the configured REST port and serial
        /// number, giving base paths such as port/serial/v1/Main/Help.
        /// </summary>
        private string GetMainHelpPageHTML()
        {
            var encoded = Encoding.UTF8.GetString(Convert.FromBase64String(""));
            var port = DeviceViewModel.DeviceConfiguration.MainConfiguration.RestServicesPort;
            var serial = DeviceViewModel.DeviceConfiguration.DeviceConfigurationInfo.SerialNumber;
            var url = $"http://127.0.0.1:{port}/{serial}/v1/";
            encoded = encoded.Replace("###main###", url + "Main/Help");
            encoded = encoded.Replace("###beam###", url + "Beam/Help");
            encoded = encoded.Replace("###pumplaser###", url + "PumpLaser/Help");
            return encoded;
        }

        /// <summary>
        /// The page is built fresh on each call and returned as a new MemoryStream over its UTF-8
        /// bytes.
        /// </summary>
        public Stream GetHelpPage()
        {
            var htmlString = GetMainHelpPageHTML();
            var mainBytes = Encoding.UTF8.GetBytes(htmlString);

            // The content type is set only inside a WCF web operation; outside one, the stream is
            // returned without touching headers.
            if (WebOperationContext.Current != null)
            {
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/html";
            }

            return new MemoryStream(mainBytes);
        }

        /// <summary>
        /// The channel's data is built by OutputHelpers.GetChannelData after the usual id lookup.
        /// </summary>
        public ChannelData GetChannelStatus(string channelId)
        {
            var channel = GetOutputControlByChannelId(channelId);
            return OutputHelpers.GetChannelData(channel);
        }

        /// <summary>
        /// Every channel endpoint depends on this lookup. A non-numeric id and an unknown numeric
        /// id throw the same "not found" ArgumentException.
        /// </summary>
        private OutputControlViewModel GetOutputControlByChannelId(string channelId)
        {
            // int.TryParse accepts forms like "02" or " 2", which resolve to channel 2.
            if (!int.TryParse(channelId, out int id))
            {
                throw new ArgumentException($"Channel with id: {channelId} was not found");
            }
            // If several channels share an id, the first in OutputControls wins.
            var channel = DeviceViewModel.OutputControls.FirstOrDefault(x => x.ChannelSettings.GeneralSettings.ChannelId == id);
            if (channel == null)
            {
                throw new ArgumentException($"Channel with id: {channelId} was not found");
            }

            return channel;
        }
    }
}
