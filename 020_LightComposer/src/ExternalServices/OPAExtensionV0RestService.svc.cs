/*
 * Exposes device operations as a WCF REST endpoint: status and general info, wavelength and GDD
 * setting, shutters, output beam stabilization and its two mirror stages, pump laser control, and
 * an HTML help page. All operations work on the one DeviceViewModel passed to the constructor.
 * Output-related calls first find the output control whose interaction is "IDL" through
 * GetIdlerOutputControl, which throws when none exists. The set operations validate first, with
 * CheckCanSetGDD or a CalculateOutput dry run, and call the OutputSetter only when that check
 * passes; otherwise they return CanNot without touching the device. Pump laser calls build their
 * result in a local Impl function and pass it through ThrowWebFaultIfNotOk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Text;
using System.Windows;
using Garlic;
using BasicLaserInterface;
using LightComposer.Device.Helpers.LaserHelpers;
using LightComposer.Setters.ShutterSetter;
using LightComposer.Setters.OutputSetter.Helpers;
using LightComposer.Setters.OutputSetter.Models;
using LightComposer.OutputControl;
using LightComposer.Device;
using OutputControlViewModel = LightComposer.OutputControl.OutputControlViewModel;

namespace LightComposer.ExternalServices
{
    /// <summary>
    /// A single instance serves every request, and UseSynchronizationContext = false means
    /// operations are not marshalled onto a captured synchronization context, so concurrent
    /// requests can reach the shared DeviceViewModel from WCF worker threads.
    /// IncludeExceptionDetailInFaults sends exception details, such as the ArgumentException from
    /// GetIdlerOutputControl, back to the caller.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true, UseSynchronizationContext = false)]
    public class OPAExtensionV0RestService : ILightComposerMainExternalServices, ILightComposerBeamSteeringExternalServices, ILightComposerPumpLaserExternalServices, ILightComposerAPIHelpPageHiddenInterface
    {
        /// <summary>
        /// Source of the device state, services and output controls that every operation reads or
        /// changes.
        /// </summary>
        private DeviceViewModel DeviceViewModel { get; }

        public OPAExtensionV0RestService(DeviceViewModel deviceViewModel)
        {
            DeviceViewModel = deviceViewModel;
        }

        /// <summary>
        /// Status is built from the device view model and the idler output control together, so it
        /// throws when no "IDL" output exists.
        /// </summary>
        public DeviceOutputData GetStatus()
        {
            var outputControl = this.GetIdlerOutputControl();
            return LightComposer.OutputControl.OutputHelpers.GetStatus(this.DeviceViewModel.Topas, outputControl);
        }

        public DeviceGeneralInfo GetGeneralInfo()
        {
            var process = Process.GetCurrentProcess();
            var mainModule = process.MainModule;
            // Without a main module there is no file to read a version from, so the whole info
            // object is null rather than partly filled.
            if (mainModule == null)
                return null;

            // Parsing through Version and calling ToString rewrites the file version string in
            // Version's own dotted format.
            string version = new Version(FileVersionInfo.GetVersionInfo(mainModule.FileName).FileVersion).ToString();
            var outputControl = this.GetIdlerOutputControl();
            return new DeviceGeneralInfo
            {
                ApplicationVersion = version,
                HasOutputBeamStabilization = outputControl.HasOutputBeamStabilization,
                SN = this.DeviceViewModel.DeviceConfiguration.DeviceConfigurationInfo.SerialNumber
            };
        }
        /// <summary>
        /// Validation comes before any change: when CheckCanSetGDD rejects the data, the target
        /// shown by the output control and the actual GDD are both left alone.
        /// </summary>
        public CanSetOutputData PutGDD(DispersionData data)
        {
            var outputControl = this.GetIdlerOutputControl();
            bool canSet = outputControl.CheckCanSetGDD(data);
            if (!canSet)
                return CanSetOutputData.CanNot;

            // The target is stored divided by 1000 before the setter runs, so a request with GDD
            // 2000 records a target of 2 while SetGDD receives the original data.
            outputControl.SetTargetGDDButDontChangeActual(data.GDD / 1000);
            outputControl.OutputSetter.SetGDD(data, outputControl);

            return CanSetOutputData.Can;
        }

        public ActionResult PutShutterClosed()
        {
            // Non-output shutters are closed first, then the output shutters. The new
            // SetOutputResult only collects what the helper records and is not read here, so the
            // response is OKResult either way.
            ShutterSetterHelper.SetAllShuttersExceptOutput(false, this.DeviceViewModel.Topas, this.DeviceViewModel.DeviceServices.OutputSetter.WavelengthSetterConfigurationFunc, this.DeviceViewModel.DeviceServices.Logger, new Setters.OutputSetter.Models.SetOutputResult());
            ShutterSetterHelper.SetOutputShutters(false, this.DeviceViewModel.DeviceServices.Logger, this.DeviceViewModel.DeviceServices.OutputSetter.OutputShutters, this.DeviceViewModel.Topas);

            return ActionResult.OKResult;
        }

        public ActionResult PutShutterOpen()
        {
            // The order matches PutShutterClosed: shutters other than the output ones are opened
            // first, then the output shutters.
            ShutterSetterHelper.SetAllShuttersExceptOutput(true, this.DeviceViewModel.Topas, this.DeviceViewModel.DeviceServices.OutputSetter.WavelengthSetterConfigurationFunc, this.DeviceViewModel.DeviceServices.Logger, new Setters.OutputSetter.Models.SetOutputResult());
            ShutterSetterHelper.SetOutputShutters(true, this.DeviceViewModel.DeviceServices.Logger, this.DeviceViewModel.DeviceServices.OutputSetter.OutputShutters, this.DeviceViewModel.Topas);

            return ActionResult.OKResult;
        }

        public ActionResult PutCenterBeam()
        {
            var outputControl = this.GetIdlerOutputControl();
            // The response is OKResult as soon as StartOptimizeOnce returns; this method does not
            // report how the optimization turns out.
            outputControl.OutputBeamStabilizer.StartOptimizeOnce();
            return ActionResult.OKResult;
        }

        public CanSetOutputData PutWavelength(WavelengthData data)
        {
            var outputControl = this.GetIdlerOutputControl();
            // A null interaction becomes an empty string before the inputs reach CalculateOutput
            // and SetOutput.
            var inputs = new SetOutputInputs()
            {
                SpecificInteraction = data.Interaction ?? string.Empty,
                Wavelength = data.Wavelength,
            };

            // A dry-run calculation against the "IDL" channel and its current GDD decides whether
            // the request is accepted; SetOutput is called only after it succeeds.
            bool canSet = OutputHelpers.CalculateOutput(inputs, this.DeviceViewModel.Topas, this.DeviceViewModel.DeviceServices.CompressorCalculator, "IDL", outputControl.CurrentGDD).IsSuccess;
            if (!canSet)
                return CanSetOutputData.CanNot;

            outputControl.OutputSetter.SetOutput(inputs, outputControl);

            return CanSetOutputData.Can;
        }


        public CanSetOutputData PutWavelengthWithGDD(WavelengthAndDispersionData data)
        {
            var outputControl = this.GetIdlerOutputControl();
            // GDDLogic SuppliedValue makes the output use the GDD from the request. Unlike
            // PutWavelength, Interaction is passed through unchanged and may be null.
            var inputs = new SetOutputInputs()
            {
                GDD = data.GDD,
                Wavelength = data.Wavelength,
                SpecificGDDOffset = data.SpecificGDDOffset,
                SpecificInteraction = data.Interaction,
                GDDLogic = SetOutputInputs.GddSetLogic.SuppliedValue,
            };

            bool canSet = OutputHelpers.CalculateOutput(inputs, this.DeviceViewModel.Topas, this.DeviceViewModel.DeviceServices.CompressorCalculator, "IDL", outputControl.CurrentGDD).IsSuccess;
            if (!canSet)
                return CanSetOutputData.CanNot;

            outputControl.OutputSetter.SetOutput(inputs, outputControl);

            return CanSetOutputData.Can;
        }

        public CanSetOutputData PutWavelengthWithGDDPreset(WavelengthWithDispersionPresetData data)
        {
            var interaction = data.Interaction ?? string.Empty;
            // "*" is handled like a missing interaction, so null, "*" and whitespace all lead to
            // DetermineInteractionToUse choosing one from the requested wavelength.
            if (interaction == "*") interaction = string.Empty;

            if (string.IsNullOrWhiteSpace(interaction))
                interaction = InteractionHelper.DetermineInteractionToUse(new SetOutputInputs() { Wavelength = data.Wavelength }, this.DeviceViewModel.Topas);
            
            // The preset curve is turned into a GDD for the chosen interaction and wavelength; a
            // NaN result means the preset cannot be evaluated, and the request is refused before
            // any output control is looked up.
            double calculatedGDD = this.DeviceViewModel.DeviceServices.CompressorCalculator.CalculateGDDPreset(interaction, data.Wavelength, data.GDDPresetCurve);
            if (double.IsNaN(calculatedGDD))
                return CanSetOutputData.CanNot;

            var outputControl = this.GetIdlerOutputControl();
            var inputs = new SetOutputInputs()
            {
                GDD = calculatedGDD,
                Wavelength = data.Wavelength,
                SpecificInteraction = interaction,
                GDDLogic = SetOutputInputs.GddSetLogic.SuppliedValue,
            };

            // The calculated GDD still goes through the same dry run as an explicit GDD, so a
            // preset value that the output cannot reach is refused.
            bool canSet = OutputHelpers.CalculateOutput(inputs, this.DeviceViewModel.Topas, this.DeviceViewModel.DeviceServices.CompressorCalculator, "IDL", outputControl.CurrentGDD).IsSuccess;
            if (!canSet)
                return CanSetOutputData.CanNot;

            outputControl.OutputSetter.SetOutput(inputs, outputControl);

            return CanSetOutputData.Can;
        }

        public CanSetOutputData PutGDDByPreset(DispersionPresetSelectionData data)
        {
            var outputControl = this.GetIdlerOutputControl();
            // The preset is evaluated for the current optical output's interaction and the idler
            // control's target wavelength, not the actual wavelength, so only the GDD changes.
            double calculatedGDD = this.DeviceViewModel.DeviceServices.CompressorCalculator.CalculateGDDPreset(this.DeviceViewModel.Topas.OutputControlViewModel.OpticalOutput.Interaction, outputControl.TargetWavelengthToSet, data.GDDPresetCurve);
            if (double.IsNaN(calculatedGDD))
                return CanSetOutputData.CanNot;

            var dispersionData = new DispersionData()
            {
                GDD = calculatedGDD,
            };

            bool canSet = outputControl.CheckCanSetGDD(dispersionData);
            if (!canSet)
                return CanSetOutputData.CanNot;

            // Same order as PutGDD: the target is stored divided by 1000, then SetGDD applies the
            // calculated dispersion data.
            outputControl.SetTargetGDDButDontChangeActual(dispersionData.GDD / 1000);
            outputControl.OutputSetter.SetGDD(dispersionData, outputControl);
            return CanSetOutputData.Can;
        }

        public RangeData CurrentGDDRange()
        {
            var outputControl = this.GetIdlerOutputControl();
            // Reports the GDD range the idler output control keeps for display, including whether
            // it is empty.
            return new RangeData() { IsEmpty = outputControl.ValidGDDRangeForDisplay.IsEmpty, Min = outputControl.ValidGDDRangeForDisplay.From, Max = outputControl.ValidGDDRangeForDisplay.To };
        }

        public RangeData GDDRange(WavelengthData data)
        {
            // The interaction is chosen for the requested wavelength, not taken from the current
            // output, so the range can be asked for any wavelength.
            var interaciton = InteractionHelper.DetermineInteractionToUse(new SetOutputInputs() { Wavelength = data.Wavelength }, this.DeviceViewModel.Topas);
            var result = this.DeviceViewModel.DeviceServices.CompressorCalculator.SqueezeGDDRange(this.DeviceViewModel.DeviceServices.CompressorCalculator.CalculateDispersionRange(interaciton, data.Wavelength));

            // IsEmpty is not set here, so callers get its default value even when the squeezed
            // range has no width.
            return new RangeData() { Min = result.From, Max = result.To };
        }

        public RangeData WavelengthRange()
        {
            // The cast throws InvalidCastException if the output control view model is of another
            // type.
            var result = ((Garlic.OutputControlViewModel)this.DeviceViewModel.Topas.OutputControlViewModel).MaxGaplessCalibrationRange;
            return new RangeData() { IsEmpty = result.IsEmpty, Min = result.From, Max = result.To };
        }

        public CanSetOutputData PutQuadrantsExternalTriggerDelay(double delay)
        {
            var outputControl = this.GetIdlerOutputControl();
            // Only the dual-beam stabilizer has an external trigger delay; any other stabilizer,
            // or none, is refused.
            if(!(outputControl.OutputBeamStabilizer is QuadrantsBeamPositioning.Beam.DualBeamViewModel dual))
                return new CanSetOutputData() { CanSet = false };

            // Both bounds are inclusive: 0.01 and 300 are accepted, 0.009 and 300.1 are not.
            if (delay < 0.01 || delay > 300)
                return new CanSetOutputData() { CanSet = false };

            dual.ExternalTriggerDelay = delay;
            return new CanSetOutputData() { CanSet = true };
        }

        /// <summary>
        /// Stage index 0 of the dual-beam stabilizer.
        /// </summary>
        public CanSetOutputData MoveFirstBeamMirror(BeamMirrorPosition position) => this._MoveBeamMirror(position, false);

        /// <summary>
        /// Stage index 1 of the dual-beam stabilizer.
        /// </summary>
        public CanSetOutputData MoveSecondBeamMirror(BeamMirrorPosition position) => this._MoveBeamMirror(position, true);

        public ActionResult DisableAutoBeamCentering()
        {
            var outputControl = this.GetIdlerOutputControl();
            // Switches the automatic stabilization setting of the idler channel; PutCenterBeam can
            // still start a single optimization.
            outputControl.ChannelSettings.OutputBeamStabilizationSettings.IsEnabled = false;
            return ActionResult.OKResult;
        }

        public ActionResult EnableAutoBeamCentering()
        {
            var outputControl = this.GetIdlerOutputControl();
            outputControl.ChannelSettings.OutputBeamStabilizationSettings.IsEnabled = true;
            return ActionResult.OKResult;
        }


        private CanSetOutputData _MoveBeamMirror(BeamMirrorPosition pos, bool isSecond)
        {
            // The "as" cast gives null for any stabilizer that is not DualBeamViewModel, and that
            // case is refused below.
            var beamStab = this.GetIdlerOutputControl().OutputBeamStabilizer as QuadrantsBeamPositioning.Beam.DualBeamViewModel;

            if (beamStab == null)
                return new CanSetOutputData() { CanSet = false };

            int index = isSecond ? 1 : 0;

            // Both axes are checked before either one moves, so a Y value out of range stops the X
            // move too and the stage stays where it is.
            if (!beamStab.Stages[index].XAxisPositioner.Motor.IsPositionInRange(pos.X))
                return new CanSetOutputData() { CanSet = false };

            if (!beamStab.Stages[index].YAxisPositioner.Motor.IsPositionInRange(pos.Y))
                return new CanSetOutputData() { CanSet = false };

            // What TrySetPosition returns is not checked, so CanSet true only means both moves
            // were requested.
            beamStab.Stages[index].XAxisPositioner.Motor.TrySetPosition(pos.X);
            beamStab.Stages[index].YAxisPositioner.Motor.TrySetPosition(pos.Y);

            return new CanSetOutputData() { CanSet = true };
        }

        public ActionResult TurnOnPumpLaser()
        {
            ActionResult Impl()
            {
                // The checks run from cheapest to most specific: a laser already judged ready ends
                // the call at once, before connection or presets are looked at.
                if (LaserCheckers.DecidePumpLaserIsReady(this.DeviceViewModel.Topas))
                    return ActionResult.OKResult;

                if (!this.DeviceViewModel.Topas.LaserControlViewModel.IsConnected)
                    return new ErrorActionResult("No connection to pump laser");

                var requiredPreset = this.DeviceViewModel.Topas.EditorViewModel.OpticalConfiguration.RequiredPumpConfiguration;
                if (string.IsNullOrWhiteSpace(requiredPreset))
                    return new ErrorActionResult("Required laser preset is not configured for current optical configuration. Consult support@vendor.example");

                // Matching ignores case and surrounding whitespace, so a required preset " Main "
                // matches a preset named "main".
                var matchingPresets = this.DeviceViewModel.Topas.LaserControlViewModel.Presets.Where(d => d.Name.ToLowerInvariant().Trim() == requiredPreset.ToLowerInvariant().Trim()).ToList();

                // The error lists every available preset name so the caller can compare it with
                // the configured one.
                if (matchingPresets.Count == 0)
                    return new ErrorActionResult("Required laser preset is" + requiredPreset + " has not been found in available laser presets. Available presets are: " + string.Join(", ", this.DeviceViewModel.Topas.LaserControlViewModel.Presets.Select(d => d.Name)) + ". Consult support@vendor.example");

                if (matchingPresets.Count > 1)
                    return new ErrorActionResult("Required laser preset is" + requiredPreset + "and matches multiple available laser presets. Available presets are: " + string.Join(", ", this.DeviceViewModel.Topas.LaserControlViewModel.Presets.Select(d => d.Name)) + ". Consult support@vendor.example");

                // The preset is not executed again when the matching preset is already selected
                // and the laser reports Ready.
                if (this.DeviceViewModel.Topas.LaserControlViewModel.FullState.SelectedPresetIndex == matchingPresets.Single().PresetIndex && this.DeviceViewModel.Topas.LaserControlViewModel.FullState.ActualStatus == LaserStatus.Ready)
                    return ActionResult.OKResult;


                // The preset is selected before ExecutePreset runs, which then acts on that
                // selection.
                this.DeviceViewModel.Topas.LaserControlViewModel.SelectedPreset = matchingPresets.Single();
                this.DeviceViewModel.Topas.LaserControlViewModel.ExecutePreset();
                return ActionResult.OKResult;
            }

            // An OK result is returned as it is; an ErrorActionResult is passed to
            // ThrowWebFaultIfNotOk, which has the job of turning it into a web fault for the
            // caller.
            return Impl().ThrowWebFaultIfNotOk();
        }

        public PumpLaserData GetPumpLaserStatus()
        {
            
            // The laser service is queried once, and transition state, divider and state text all
            // come from that one snapshot; readiness is checked separately through LaserCheckers.
            var laserState = this.DeviceViewModel.Topas.ServicesProvider.LaserService.GetStatus();
            var data = new PumpLaserData()
            {
                IsInTransitionalState =
                    laserState.ActualStatus == LaserStatus.Running ||
                    laserState.ActualStatus == LaserStatus.Standby ||
                    laserState.ActualStatus == LaserStatus.Computing,
                IsPumpLaserReady = LaserCheckers.DecidePumpLaserIsReady(this.DeviceViewModel.Topas),
                PulsePickerDivider = laserState.PulsePickerDivider,
                State = laserState.ActualStatus.ToString()
            };

            return data;
        }

        public ActionResult StandbyPumpLaser()
        {

            ActionResult Impl()
            {

                // Without a connection the call fails before GoToStandby is reached.
                if (!this.DeviceViewModel.Topas.LaserControlViewModel.IsConnected)
                    return new ErrorActionResult("No connection to pump laser");

                this.DeviceViewModel.Topas.LaserControlViewModel.GoToStandby();
                return ActionResult.OKResult;

            }

            return Impl().ThrowWebFaultIfNotOk();
        }

        public ActionResult SetPulsePicker(int pulsePicker)
        {
            ActionResult Impl(int picker)
            {
                // Zero and negative values are rejected before the connection is checked, so 0
                // fails with the validation message even when the laser is disconnected.
                if(picker < 1)
                {
                    return new ErrorActionResult("Invalid pulse picker value. Should be positive integer.");
                }

                if (!this.DeviceViewModel.Topas.LaserControlViewModel.IsConnected)
                    return new ErrorActionResult("No connection to pump laser");

                // The divider goes straight to the laser service, not through the laser control
                // view model used by the other pump laser calls.
                this.DeviceViewModel.Topas.ServicesProvider.LaserService.SetPulsePickerDivider(picker);
                return ActionResult.OKResult;

            }

            return Impl(pulsePicker).ThrowWebFaultIfNotOk();
        }

        private string GetMainHelpPageHTML()
        {
            // The help template is stored as UTF-8 bytes in resources and decoded to text before
            // the placeholders are replaced.
            var textAsString = Encoding.UTF8.GetString(ExternalServices.Models.Resources.ExternalServices.ExternalServiceHelpDescription);       
            var port = this.DeviceViewModel.DeviceConfiguration.MainConfiguration.RestServicesPort;
            var sn = this.DeviceViewModel.DeviceConfiguration.DeviceConfigurationInfo.SerialNumber;
            // The base address uses the loopback host, the configured REST port, the device serial
            // number and "v0", so the links match the path this service is hosted under.
            var baseUrl = "http://127.0.0.1:" + port.ToString() + "/" + sn + "/v0/";
            // Each placeholder becomes the base address plus the help path of one service group,
            // Main, Beam or PumpLaser.
            textAsString = textAsString.Replace("###main###",  baseUrl + "Main/Help");
            textAsString = textAsString.Replace("###beam###", baseUrl + "Beam/Help");
            textAsString = textAsString.Replace("###pumplaser###", baseUrl + "PumpLaser/Help");
            return textAsString;
        }

        public Stream GetHelpPage()
        {
            var pageContent = GetMainHelpPageHTML();
            byte[] result = Encoding.UTF8.GetBytes(pageContent);
            // The content type is set only inside a web operation context; when called outside
            // one, the same bytes come back without it.
            if(WebOperationContext.Current != null)
            {
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/html";
            }
            return new MemoryStream(result);
        }

        private OutputControlViewModel GetIdlerOutputControl()
        {
            // The "IDL" comparison is case-sensitive, and if several output controls match, the
            // first one in OutputControls wins.
            var result = this.DeviceViewModel.OutputControls.FirstOrDefault(x => x.ChannelSettings.GeneralSettings.Interaction.Equals("IDL"));

            // Throwing here instead of returning null means every caller fails with this message
            // rather than a null reference; with IncludeExceptionDetailInFaults the message
            // reaches the client.
            if (result == null)
                throw new ArgumentException("No Idler output was found");

            return result;
        }

    }
}
