#define INCLUDE_OPA_EXTENSION
#if INCLUDE_OPA_EXTENSION
using QuadrantsBeamPositioning.Beam;
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using BasicLaserInterface;
using Garlic;
using LightComposer.Device.LaserHelpers;
using LightComposer.Setters.ShutterSetter;
using LightComposer.Setters.WavelengthSetter;
using LightComposer.Setters.WavelengthSetter.Helpers;
using LightComposer.Setters.WavelengthSetter.Models;
using Mint.Abstractions.Generic;
using Mint.Services;
using static Mint.Services.DispersionPresetProvider;

namespace LightComposer.ExternalServices
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true, UseSynchronizationContext = false)]
    public class OPAExtensionRestService :
        ILightComposerMainExternalServices,
        ILightComposerBeamSteeringExternalServices,
        ILightComposerPumpLaserExternalServices,
        ILightComposerAPIHelpPageHiddenInterface
    {
        private Device.DeviceViewModel Instance { get; }

        public OPAExtensionRestService(Device.DeviceViewModel instance)
        {
            Instance = instance;
        }

        #region IPublisher implementation

        public DeviceOutputData GetStatus() => Instance.GetStatus();

        public DeviceGeneralInfo GetGeneralInfo()
        {
            ProcessModule mainModule = Process.GetCurrentProcess().MainModule;
            if (mainModule == null)
            {
                return null;
            }
            string applicationVersion = new Version(FileVersionInfo.GetVersionInfo(mainModule.FileName).FileVersion).ToString();
            return new DeviceGeneralInfo()
            {
                ApplicationVersion = applicationVersion,
                HasOutputBeamStabilization = Instance.HasOutputBeamStabilization,
                SN = Instance.SerialNumber
            };
        }

        #endregion

        #region IGDD implementation

        public CanSetOutputData PutGDD(DispersionData data)
        {
            if (!Instance.CheckCanSetGDD(data))
            {
                return CanSetOutputData.CanNot;
            }
            Instance.SetGDD(data).ConfigureAwait(true);
            return CanSetOutputData.Can;
        }

        #endregion

        #region IBeamShutter implementation

        public ActionResult PutShutterClosed()
        {
            ShutterSetterHelper.SetAllShuttersExceptOutput(false, Instance.WavelengthSetter.Topas, Instance.WavelengthSetter.WavelengthSetterConfigurationFunc, Instance.WavelengthSetter, new SetOutputResult());
            ShutterSetterHelper.SetOutputShutter(false, Instance.WavelengthSetter);
            return ActionResult.OKResult;
        }

        public ActionResult PutShutterOpen()
        {
            ShutterSetterHelper.SetAllShuttersExceptOutput(true, Instance.WavelengthSetter.Topas, Instance.WavelengthSetter.WavelengthSetterConfigurationFunc, Instance.WavelengthSetter, new SetOutputResult());
            ShutterSetterHelper.SetOutputShutter(true, Instance.WavelengthSetter);
            return ActionResult.OKResult;
        }

        #endregion

        #region ICenterBeam implementation

        public ActionResult PutCenterBeam()
        {
            Instance.OutputBeamStabilizer.StartOptimizeOnce();
            return ActionResult.OKResult;
        }

        #endregion

        #region IWavelength implementation

        public CanSetOutputData PutWavelength(WavelengthData data)
        {
            var settingData = new SetOutputInputs()
            {
                SpecificInteraction = data.Interaction ?? string.Empty,
                Wavelength = data.Wavelength
            };
            if (!Instance.CheckCanSetOutput(settingData))
            {
                return CanSetOutputData.CanNot;
            }
            Instance.SetOutput(settingData).ConfigureAwait(true);
            return CanSetOutputData.Can;
        }

        public CanSetOutputData PutWavelengthWithGDD(WavelengthAndDispersionData data)
        {
            var settingData = new SetOutputInputs()
            {
                GDD = data.GDD,
                Wavelength = data.Wavelength,
                SpecificGDDOffset = data.SpecificGDDOffset,
                SpecificInteraction = data.Interaction,
                GDDLogic = SetOutputInputs.GddSetLogic.SuppliedValue
            };
            if (!Instance.CheckCanSetOutput(settingData))
            {
                return CanSetOutputData.CanNot;
            }
            Instance.SetOutput(settingData).ConfigureAwait(true);
            return CanSetOutputData.Can;
        }

        public CanSetOutputData PutWavelengthWithGDDPreset(WavelengthWithDispresionPresetData data)
        {
            string interactionToUse = data.Interaction ?? string.Empty;
            if (interactionToUse == "*")
            {
                interactionToUse = string.Empty;
            }
            if (String.IsNullOrWhiteSpace(interactionToUse))
            {
                interactionToUse = InteractionHelper.DetermineInteractionToUse(new SetOutputInputs() { Wavelength = data.Wavelength }, Instance.WavelengthSetter.Topas);
            }
            double gddSet = Instance.CompressorCalculator.CalculateGDDPreset(interactionToUse, data.Wavelength, data.GDDPresetCurve);
            // In case the request is fine, but no valid result can be calculated from the provided curve NaN will be retrned
            if(double.IsNaN(gddSet))
            {
                return CanSetOutputData.CanNot;
            }
            var settingData = new SetOutputInputs()
            {
                GDD = gddSet,
                Wavelength = data.Wavelength,
                SpecificInteraction = interactionToUse,
                GDDLogic = SetOutputInputs.GddSetLogic.SuppliedValue
            };
            if (!Instance.CheckCanSetOutput(settingData))
            {
                return CanSetOutputData.CanNot;
            }
                    Instance.SetOutput(settingData).ConfigureAwait(true);
            return CanSetOutputData.Can;
        }

        public CanSetOutputData PutGDDByPreset(DispersionPresetSelectionData data)
        {
            double gdd = Instance.CompressorCalculator.CalculateGDDPreset(Instance.Topas.OutputControlViewModel.OpticalOutput.Interaction, Instance.TargetWavelengthToSet, data.GDDPresetCurve);
            // In case the request is fine, but no valid result can be calculated from the provided curve NaN will be retrned
            if (double.IsNaN(gdd))
            {
                return CanSetOutputData.CanNot;
            }
            DispersionData dd = new DispersionData()
            {
                GDD = gdd
            };
            if (!Instance.CheckCanSetGDD(dd))
            {
                return CanSetOutputData.CanNot;
            }
            Instance.SetGDD(dd).ConfigureAwait(true);
            return CanSetOutputData.Can;
        }

        #endregion        

        #region IRAngeQuery implementation

        public RangeData CurrentGDDRange()
        {
            return new RangeData()
            {
                IsEmpty = Instance.ValidGDDRangeForDisplay.IsEmpty,
                Min = Instance.ValidGDDRangeForDisplay.From,
                Max = Instance.ValidGDDRangeForDisplay.To,
            };
        }

        public RangeData GDDRange(WavelengthData data)
        {
            var interactionToUse = InteractionHelper.DetermineInteractionToUse(new SetOutputInputs() { Wavelength = data.Wavelength }, Instance.WavelengthSetter.Topas);
            var ret = Instance.CompressorCalculator.SqueezeGDDRange(Instance.CompressorCalculator.CalculateDispersionRange(interactionToUse, data.Wavelength));
            return new RangeData()
            {
                Min = ret.From,
                Max = ret.To,
            };
        }

        public RangeData WavelengthRange()
        {
            DoubleRange ret = Instance.Topas.OutputControlViewModel.MaxGaplessCalibrationRange;
            return new RangeData()
            {
                IsEmpty = ret.IsEmpty,
                Min = ret.From,
                Max = ret.To
            };
        }

        #endregion

        #region IQuadrantsExternalTriggerDelay

        public CanSetOutputData PutQuadrantsExternalTriggerDelay(double delay)
        {
            if (!(Instance.OutputBeamStabilizer is DualBeamViewModel beam) || delay < 0.01 || delay > 300.0)
            {
                return new CanSetOutputData() { CanSet = false };
            }
            beam.ExternalTriggerDelay = delay;
            return new CanSetOutputData() { CanSet = true };

        }

        #endregion

        #region IOPAExtensionBeamSteering implementation

        public CanSetOutputData MoveFirstBeamMirror(BeamMirrorPosition position)
        {
            return _MoveBeamMirror(position, false);
        }

        public CanSetOutputData MoveSecondBeamMirror(BeamMirrorPosition position)
        {
            return _MoveBeamMirror(position, true);
        }

        public ActionResult DisableAutoBeamCentering()
        {
            Instance.Config.OutputBeamStabilization.IsEnabled = false;
            return ActionResult.OKResult;
        }

        public ActionResult EnableAutoBeamCentering()
        {
            Instance.Config.OutputBeamStabilization.IsEnabled = true;
            return ActionResult.OKResult;
        }

        #region helpers

        private CanSetOutputData _MoveBeamMirror(BeamMirrorPosition pos, bool isSecond)
        {
            if (!(Instance.OutputBeamStabilizer is DualBeamViewModel beam))
            {
                return new CanSetOutputData() { CanSet = false };
            }
            int index = isSecond ? 1 : 0;
            if (!beam.Stages[index].XAxisPositioner.Motor.IsPositionInRange(pos.X))
            {
                return new CanSetOutputData() { CanSet = false };
            }
            if (!beam.Stages[index].YAxisPositioner.Motor.IsPositionInRange(pos.Y))
            {
                return new CanSetOutputData() { CanSet = false };
            }
            beam.Stages[index].XAxisPositioner.Motor.TrySetPosition(pos.X);
            beam.Stages[index].YAxisPositioner.Motor.TrySetPosition(pos.Y);
            return new CanSetOutputData() { CanSet = true };
        }

        #endregion

        #endregion

        #region IPumpLaser implementation

        public ActionResult TurnOnPumpLaser()
        {
            ActionResult Impl()
            {
                if (LaserCheckers.DecidePumpLaserIsReady(Instance.Topas))
                {
                    return ActionResult.OKResult;
                }
                if (!Instance.Topas.LaserControlViewModel.IsConnected)
                {
                    return new ErrorActionResult("No connection to pump laser");
                }
                string requiredPreset = Instance.Topas.EditorViewModel.OpticalConfiguration.RequiredPumpConfiguration;
                if (string.IsNullOrWhiteSpace(requiredPreset))
                {
                    return new ErrorActionResult("Required laser preset is not configured for current optical configuration. Consult support@vendor.example");
                }
                var presetCandidates = Instance.Topas.LaserControlViewModel.Presets.Where(d => d.Name.ToLowerInvariant().Trim() == requiredPreset.ToLowerInvariant().Trim()).ToList();
                if (presetCandidates.Count == 0)
                {
                    return new ErrorActionResult("Required laser preset is" + requiredPreset + " has not been found in available laser presets. Available presets are: " + String.Join(", ", Instance.Topas.LaserControlViewModel.Presets.Select(d => d.Name)) + ". Consult support@vendor.example");
                }
                if (presetCandidates.Count > 1)
                {
                    return new ErrorActionResult("Required laser preset is" + requiredPreset + "and matches multiple available laser presets. Available presets are: " + String.Join(", ", Instance.Topas.LaserControlViewModel.Presets.Select(d => d.Name)) + ". Consult support@vendor.example");
                }
                if (Instance.Topas.LaserControlViewModel.FullState.SelectedPresetIndex == presetCandidates.Single().PresetIndex && Instance.Topas.LaserControlViewModel.FullState.ActualStatus == LaserStatus.PumpLaserIsReady)
                {
                    return ActionResult.OKResult;
                }
                Instance.Topas.LaserControlViewModel.SelectedPreset = presetCandidates.Single();
                Instance.Topas.LaserControlViewModel.ExecutePreset();
                return ActionResult.OKResult;
            }
            return Impl().ThrowWebFaultIfNotOk();
        }

        public PumpLaserData GetPumpLaserStatus()
        {
            FullLaserState fullState = Instance.Topas.ServicesProvider.LaserService.GetStatus();
            return new PumpLaserData()
            {
                IsInTransitionalState = fullState.ActualStatus == LaserStatus.WakingUp || fullState.ActualStatus == LaserStatus.FlashlampsAreOn || fullState.ActualStatus == LaserStatus.ShuttingDown,
                IsPumpLaserReady = LaserCheckers.DecidePumpLaserIsReady(Instance.Topas),
                PulsePickerDivider = fullState.PulsePickerDivider,
                State = fullState.ActualStatus.ToString()
            };
        }

        public ActionResult StandbyPumpLaser()
        {
            ActionResult Impl()
            {
                if (!Instance.Topas.LaserControlViewModel.IsConnected)
                {
                    return new ErrorActionResult("No connection to pump laser");
                }
                Instance.Topas.LaserControlViewModel.GoToStandby();
                return ActionResult.OKResult;
            }
            return Impl().ThrowWebFaultIfNotOk();
        }


        public ActionResult SetPulsePicker(int pulsePicker)
        {
            ActionResult Impl(int picker)
            {
                if (picker < 1)
                {
                    return new ErrorActionResult("Invalid pulse picker value. Should be positive integer.");
                }
                if (!Instance.Topas.LaserControlViewModel.IsConnected)
                {
                    return new ErrorActionResult("No connection to pump laser");
                }
                Instance.Topas.ServicesProvider.LaserService.SetPulsePickerDivider(picker);
                return ActionResult.OKResult;
            }
            return Impl(pulsePicker).ThrowWebFaultIfNotOk();
        }

        #endregion

        #region API help HTML      

        private string GetMainHelpPageHTML()
        {
            string ret = Encoding.UTF8.GetString(Convert.FromBase64String(Properties.Resources.APIHelpTemplate));
            var port = Instance.RestServicesPort;
            var sn = Instance.SerialNumber;
            var urlRoot = "http://127.0.0.1:" + port.ToString() + "/" + sn + "/v0/";
            ret = ret.Replace("###main###", urlRoot + "Main/Help");
            ret = ret.Replace("###beam###", urlRoot + "Beam/Help");
            ret = ret.Replace("###pumplaser###", urlRoot + "PumpLaser/Help");
            return ret;
        }


        #endregion
        // API help in html format we are hosting here
        #region ILightComposerAPIHelpPageHiddenInterface

        public System.IO.Stream GetHelpPage()
        {
            string help = GetMainHelpPageHTML();
            byte[] helpBytes = Encoding.UTF8.GetBytes(help);
            if (WebOperationContext.Current != null)
            {
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/html";
            }
            return new System.IO.MemoryStream(helpBytes);
        }

        #endregion

    }
}
#endif
