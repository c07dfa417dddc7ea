/*
 * Turns a requested wavelength into output-setting inputs, resolves those inputs into a concrete
 * wavelength and GDD plan with compressor positions, judges the outcome after motors move, and
 * builds status snapshots for the device. GetOutputSettingsForNewWavelength picks the GDD logic: a
 * preset calibration curve value when one can be computed, otherwise the configured new-wavelength
 * rule. CalculateOutput takes such inputs and yields a SetOutputResult.
 * CheckStateAfterSettingWavelength and CheckOutputResult mark or log how the move went. GetStatus
 * and GetChannelData read view models into status data, and
 * CreateSingleChannelOutputBeamStabilization chooses a dummy or dual-beam stabilizer. The class
 * has no fields, so all state lives in the objects passed in.
 */
using BeamPositioning.Models;
using Garlic;
using LightComposer.LightComposerSharedStuff.src.DataServices;
using LightComposer.Setters.OutputSetter;
using LightComposer.Setters.OutputSetter.Helpers;
using LightComposer.Setters.OutputSetter.Models;
using Newtonsoft.Json;
using QuadrantsBeamPositioning.Beam;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using civ = LightComposer.OutputControl;
using cs = LightComposer.OutputControl.ChannelSettings;
using Gg = LightComposer.Preferences.NewWavelengthGddLogic;
using SoiLogic = LightComposer.Setters.OutputSetter.Models.SetOutputInputs.GddSetLogic;

namespace LightComposer.OutputControl
{
    public static class OutputHelpers
    {

        public static SetOutputInputs GetOutputSettingsForNewWavelength(double wavelength,
            cs.GddSettings gddSettings,
            CompressorCalculator compressorCalculator,
            OutputSetter outputSetter,
            double currentGDD)
        {
            // Without GDD settings only the wavelength is filled in, and the GDD logic stays at
            // the SetOutputInputs default.
            if (gddSettings == null)
            {
                return new SetOutputInputs { Wavelength = wavelength };
            }
            var soInputs = new SetOutputInputs { Wavelength = wavelength };

            // NaN means no preset value. It stays NaN when presets are off, no interaction covers
            // the wavelength, no curve is active, or the calculator itself returns NaN; each of
            // these sends control to the rule-based branch below.
            var presetGdd = double.NaN;
            if (gddSettings.UseGDDPresetCalibrationCurve)
            {
                // The interaction is looked up from fresh inputs carrying only the wavelength, so
                // nothing else in soInputs affects the choice.
                var interaction = InteractionHelper.DetermineInteractionToUse(new SetOutputInputs { Wavelength = wavelength }, outputSetter.Topas);
                if (!string.IsNullOrWhiteSpace(interaction))
                {
                    if (string.IsNullOrWhiteSpace(gddSettings.ActiveGDDPresetCalibrationCurve))
                    {
                        // This mutates the caller's settings object. Once no active curve is
                        // named, later calls skip the preset path entirely.
                        gddSettings.UseGDDPresetCalibrationCurve = false;
                    }
                    else
                    {
                        presetGdd = compressorCalculator.CalculateGDDPreset(interaction, wavelength, gddSettings.ActiveGDDPresetCalibrationCurve);
                    }
                }

            }
            // With no preset value, the configured new-wavelength rule decides the GDD logic. Only
            // the ZeroOrNearest and PreviousOrNearest cases also fill in a GDD value.
            if (double.IsNaN(presetGdd))
            {
                var logicToUse = gddSettings.NewWavelengthGDDLogic;
                switch (logicToUse)
                {
                    case Gg.Minimal:
                        soInputs.GDDLogic = SoiLogic.MinimalValue;
                        break;
                    case Gg.ZeroOrNearest:
                        soInputs.GDDLogic = SoiLogic.ValueWithFallbackToNearest;
                        soInputs.GDD = 0;
                        break;
                    case Gg.PreviousOrNearest:
                        // An unknown current GDD cannot be kept, so the minimal value is used
                        // instead. Otherwise the previous value is requested, e.g. currentGDD 1500
                        // gives GDD 1500 with fallback to the nearest reachable value.
                        if (double.IsNaN(currentGDD))
                        {
                            soInputs.GDDLogic = SoiLogic.MinimalValue;
                        }
                        else
                        {
                            soInputs.GDDLogic = SoiLogic.ValueWithFallbackToNearest;
                            soInputs.GDD = currentGDD;
                        }
                        break;
                    case Gg.Maximum:
                        soInputs.GDDLogic = SoiLogic.MaximalValue;
                        break;
                    default:
                        // Any rule value not handled above throws rather than silently choosing a
                        // GDD.
                        throw new NotImplementedException(gddSettings.NewWavelengthGDDLogic.ToString());
                }
            }
            else
            {
                // A computed preset is passed on as an explicit value.
                soInputs.GDDLogic = SoiLogic.SuppliedValue;
                soInputs.GDD = presetGdd;
            }
            return soInputs;
        }

        public static void CheckOutputResult(OutputControlViewModel outputControl, ILogger logger, SetOutputResult outputSettingResult, Locator topas)
        {
            // Success needs both a successful result and the actual output wavelength within
            // 0.0001 of the target. For example, target 800 with actual 800.00005 passes, while
            // 800.001 is logged as a failure. The method only logs and returns nothing.
            if (outputSettingResult.IsSuccess && Math.Abs(outputControl.TargetWavelength - topas.OutputControlViewModel.OpticalOutput.Wavelength) < 0.0001)
            {
                logger.Information("Wavelength was successfully set to {output} nm with {gdd} fs2", topas.OutputControlViewModel.OpticalOutput.Wavelength, outputControl.CurrentGDDInThousands);
            }
            else
            {
                logger.Error("Wavelength setting has failed. Output was set to {wavelength} nm, {gdd} fs2", outputControl.TargetWavelength, outputControl.CurrentGDDInThousands);
            }
        }

        public static SetOutputResult CalculateOutput(SetOutputInputs input, Locator topas, CompressorCalculator compressorCalculator, string interactionToUse, double currentGdd)
        {
            Mint.Services.WavelengthCalculationResult gddPosition = new Mint.Services.WavelengthCalculationResult();
            var gdd = currentGdd;
            double wavelength;
            // When a wavelength is requested, the caller's interaction is used. An empty
            // interaction means no interaction covers that wavelength, so a failed result is
            // returned before any GDD work.
            if (input.SetWavelength)
            {
                wavelength = input.Wavelength;
                if (string.IsNullOrWhiteSpace(interactionToUse))
                {
                    return new SetOutputResult
                    {
                        WillSetGDD = false,
                        WillSetWavelength = false,
                        Failed = true,
                        GDD = gdd,
                        FailReason = "Invalid wavelength " + input.Wavelength,
                    };
                }
            }
            else
            {
                // Without a wavelength request, the current optical output wavelength and
                // interaction are kept, so GDD is computed for where the device already is.
                wavelength = topas.OutputControlViewModel.OpticalOutput.Wavelength;
                interactionToUse = topas.OutputControlViewModel.OpticalOutput.Interaction;
            }
            // The determined GDD replaces currentGdd. NaN here means no GDD could be determined.
            gdd = GddHelpers.DetermineGDD(input, interactionToUse, wavelength, compressorCalculator);

            // When GDD is not being set, no compressor positions are calculated and GDDPosition
            // stays the empty result created above. WillSetGDD still reports whether a GDD value
            // exists.
            if (!(input.SetGDD))
            {
                return new SetOutputResult
                {
                    InteractionToUse = interactionToUse,
                    Wavelength = wavelength,
                    WillSetWavelength = input.SetWavelength,
                    GDD = gdd,
                    WillSetGDD = !double.IsNaN(gdd),
                    GDDPosition = gddPosition,
                    Failed = false,
                };
            }


            if (!double.IsNaN(gdd))
            {
                // The offset filter accepts every offset unless UseSpecificGDDOffset is set; then
                // only the offset whose name equals SpecificGDDOffset, ignoring case, is accepted.
                gddPosition = compressorCalculator.CalculateDispersionPositionsWithOffsetFilter(interactionToUse, wavelength, gdd, d => !input.UseSpecificGDDOffset || string.Equals(d, input.SpecificGDDOffset, StringComparison.InvariantCultureIgnoreCase));
            }
            else
            {
                // A missing GDD is fatal only when the caller supplied an explicit value. With the
                // other logics the result succeeds with WillSetGDD false.
                if (input.GDDLogic == SetOutputInputs.GddSetLogic.SuppliedValue)
                {
                    return new SetOutputResult
                    {
                        WillSetGDD = false,
                        WillSetWavelength = false,
                        Failed = true,
                        FailReason = "Invalid gdd " + input.GDD,
                    };
                }
            }


            return new SetOutputResult
            {
                InteractionToUse = interactionToUse,
                Wavelength = wavelength,
                WillSetWavelength = input.SetWavelength,
                GDD = gdd,
                WillSetGDD = !double.IsNaN(gdd),
                GDDPosition = gddPosition,
                Failed = false,
            };
        }

        public static SetOutputResult CheckStateAfterSettingWavelength(CancellationToken cancel, SetOutputResult output, bool gddMotorsOnTarget, SetWavelengthAndWaitResult setWLResult)
        {
            // The checks are independent, so one result can receive several Fail calls, for
            // example when a move was cancelled and its motors also missed their target. The
            // passed result is modified in place and returned.
            if (cancel.IsCancellationRequested)
            {
                output.Fail("Cancelled");
            }
            if (!gddMotorsOnTarget)
            {
                output.Fail("Compressor motors failed to reach target");
            }
            // A null setWLResult is not treated as a failure.
            if (setWLResult != null && !setWLResult.IsSuccess)
            {
                output.Fail("Wavelength calibration motors failed to reach target");
            }
            return output;
        }

        public static NewDeviceOutputData GetStatus(Locator topas, ObservableCollection<OutputControlViewModel> outputControls, OutputSetter outputSetter)
        {
            // Power comes from the meter named "Output". It is 0 when that meter is absent, has no
            // measurement, or its last reading is invalid.
            var powerMeter = topas.PowerMetersViewModel.Meters.FirstOrDefault(d => d.Name == "Output");
            double power = 0;
            if (powerMeter?.LastMeasured != null)
            {
                power = powerMeter.LastMeasured.IsValid ? powerMeter.LastMeasured.Value : 0;
            }

            var isPumpReady = Device.Helpers.LaserHelpers.LaserCheckers.DecidePumpLaserIsReady(topas);

            var channelsData = CreateChannelsData(outputControls);

            // The pulse picker divider falls back to -1 when any link in the laser-state chain is
            // null. MeasuredWavelength and PulseDuration are always reported as -1.
            var data = new NewDeviceOutputData
            {
                ChannelsData = channelsData,
                PulsePickerDivider = topas?.LaserControlViewModel?.FullState?.PulsePickerDivider ?? -1,
                IsPumpLaserReady = isPumpReady,
                WavelengthSettingState = outputSetter.State.ToString(),
                Shutters = new ShutterData
                {
                    IsShutterOpen = topas.OutputControlViewModel.IsShutterOpen,
                    Shutters = topas.ShuttersViewModel.Shutters.Where(d => !d.IsHidden).Select(d => d.GetState()).ToList(),
                },
                MeasuredWavelength = -1,
                Power = power,
                PulseDuration = -1
            };

            return data;
        }
        /// <summary>
        /// The single-output variant reports beam data and the target GDD directly instead of
        /// per-channel data. It follows the same power and pump-readiness rules as the
        /// multi-channel overload.
        /// </summary>
        public static DeviceOutputData GetStatus(Locator topas, OutputControlViewModel outputControl)
        {
            var powerMeter = topas.PowerMetersViewModel.Meters.FirstOrDefault(d => d.Name == "Output");
            double power = 0;
            if (powerMeter?.LastMeasured != null)
            {
                power = powerMeter.LastMeasured.IsValid ? powerMeter.LastMeasured.Value : 0;
            }

            var isPumpReady = Device.Helpers.LaserHelpers.LaserCheckers.DecidePumpLaserIsReady(topas);
            var data = new DeviceOutputData
            {
                BeamPositions = Device.Helpers.BeamHelpers.BeamServices.GetBeamPositions(outputControl.OutputBeamStabilizer, outputControl.HasOutputBeamStabilization),
                BeamMirrorTargetPositions = outputControl.HasOutputBeamStabilization ? Device.Helpers.BeamHelpers.BeamServices.ConvertBeamMirrorPosition(outputControl.OutputBeamStabilizer.GetCurrentStabilizerPositions()) : new List<global::BeamMirrorPosition>(),
                BeamMirrorActualPositions = outputControl.HasOutputBeamStabilization ? Device.Helpers.BeamHelpers.BeamServices.ConvertBeamMirrorPosition(outputControl.OutputBeamStabilizer.GetActualStabilizerPositions()) : new List<global::BeamMirrorPosition>(),
                IsBeamSteeringActive = outputControl.HasOutputBeamStabilization && outputControl.OutputBeamStabilizer.IsSingleOptimizationRunning,
                GDD = outputControl.TargetGDDInThousands,
                Wavelength = outputControl.ActualWavelength,
                IsWavelengthSet = outputControl.IsWavelengthSet,
                PulsePickerDivider = topas?.LaserControlViewModel?.FullState?.PulsePickerDivider ?? -1,
                IsPumpLaserReady = isPumpReady,
                WavelengthSettingState = outputControl.OutputSetter.State.ToString(),
                Shutters = new ShutterData
                {
                    IsShutterOpen = topas.OutputControlViewModel.IsShutterOpen,
                    Shutters = topas.ShuttersViewModel.Shutters.Where(d => !d.IsHidden).Select(d => d.GetState()).ToList(),
                },
                MeasuredWavelength = -1,
                Power = power,
                PulseDuration = -1
            };

            return data;
        }

        private static List<ChannelData> CreateChannelsData(ObservableCollection<OutputControlViewModel> outputControls)
        {
            // One ChannelData is built per view model, in collection order.
            return outputControls.Select(GetChannelData).ToList();
        }

        public static ChannelData GetChannelData(OutputControlViewModel outputControl)
        {
            var channelData =
                new ChannelData
                {
                    ChannelName = outputControl.ChannelSettings.GeneralSettings.ChannelName,
                    Wavelength = outputControl.ActualWavelength,
                    IsWavelengthSet = outputControl.IsWavelengthSet,
                };

            // For channels with static GDD, the GDD field is left at its default.
            if (!outputControl.ChannelSettings.GeneralSettings.IsGddStatic)
            {
                channelData.GDD = outputControl.CurrentGDDInThousands;
            }
            // Channels without stabilization return early with their beam fields at defaults. For
            // that reason the conditional expressions below always take their conversion branch.
            if (!outputControl.HasOutputBeamStabilization)
            {
                return channelData;
            }

            channelData.IsBeamSteeringActive = outputControl.OutputBeamStabilizer.IsSingleOptimizationRunning;
            channelData.BeamPositions = Device.Helpers.BeamHelpers.BeamServices.GetBeamPositions(outputControl.OutputBeamStabilizer, outputControl.HasOutputBeamStabilization);
            channelData.BeamMirrorTargetPositions = outputControl.HasOutputBeamStabilization ? Device.Helpers.BeamHelpers.BeamServices.ConvertBeamMirrorPosition(outputControl.OutputBeamStabilizer.GetCurrentStabilizerPositions()) : new List<global::BeamMirrorPosition>();
            channelData.BeamMirrorActualPositions = outputControl.HasOutputBeamStabilization ? Device.Helpers.BeamHelpers.BeamServices.ConvertBeamMirrorPosition(outputControl.OutputBeamStabilizer.GetActualStabilizerPositions()) : new List<global::BeamMirrorPosition>();

            return channelData;
        }


        public static IBeamStabilization CreateSingleChannelOutputBeamStabilization(LeanLocator topas, civ.ChannelSettings.OutputConfiguration outputConfiguration, OutputControlViewModel deviceViewModel, ILogger logger)
        {
            // Both None and DummyFixed give a dummy stabilizer that is told not to fail. Every
            // other provider type builds a dual-beam view model and then applies the
            // quadrant-specific settings file to it before returning it.
            switch (outputConfiguration.MainConfiguration.BeamStabilization.Type)
            {
                case PositionProvider.None:
                case PositionProvider.DummyFixed:
                    {
                        return new BeamPositioning.Dummy.DummyBeamStabilization { ShouldFailHint = false };
                    }
                default:
                    {
                        var stab = DualBeamViewModel.CreateDualBeamViewModel(outputConfiguration.MainConfiguration.BeamStabilization, topas, outputConfiguration.MainConfiguration.SylosLogsRoot, 2000, 1, deviceViewModel, logger);
                        Device.Helpers.BeamHelpers.BeamServices.AfterBeamStabilizationSetup(outputConfiguration.ConfigurationFilePaths.OutputBeamQuadrantsSpecificSettingsFile, stab);
                        return stab;
                    }
            }
        }

    }
}
