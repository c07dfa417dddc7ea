/*
 * Works out which GDD a setting should use and manages a channel's GDD preset curves. DetermineGDD
 * picks a value from the dispersion range that the CompressorCalculator gives.
 * CheckGDDMessagesRequireMovement compares the calculator's messages with the GDD motor's named
 * positions. The curve methods all start from TryGetActiveCurve. They change the curves through
 * the CompressorCalculator or the optical configuration, then call UpdateAvailableGDDPresets so
 * the channel's list follows the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garlic;
using LightComposer.OutputControl.ChannelSettings;
using LightComposer.Setters.OutputSetter.Models;
using LightComposer.Setters.ShutterSetter;
using Mint.Services;
using Serilog;
using OutputControlViewModel = LightComposer.OutputControl.OutputControlViewModel;

namespace LightComposer.Setters.OutputSetter.Helpers
{
    /// <summary>
    /// GDD choices of a setting, and a channel's GDD preset curves, which are kept in the device's
    /// optical configuration under the channel's interaction.
    /// </summary>
    public static class GddHelpers
    {
        /// <summary>
        /// The GDD in fs² that the input asks for at this wavelength, or NaN when none can be set:
        /// no GDD logic, an unreachable supplied value, or an empty range.
        /// </summary>
        public static double DetermineGDD(SetOutputInputs input, string interaction, double wavelength, CompressorCalculator compressorCalculator)
        {
            // NaN is returned before any range is calculated when the logic is None, there is no
            // interaction, or the wavelength is NaN.
            if (!input.SetGDD || string.IsNullOrWhiteSpace(interaction) || double.IsNaN(wavelength))
            {
                return double.NaN;
            }

            // Without a specific offset the filter accepts every offset name. Otherwise it accepts
            // only names equal to SpecificGDDOffset, ignoring case, so "default" matches
            // "DEFAULT".
            Predicate<string> offsetFilter = d => !input.UseSpecificGDDOffset || string.Equals(d, input.SpecificGDDOffset, StringComparison.InvariantCultureIgnoreCase);
            var range = compressorCalculator.CalculateDispersionRange(interaction, wavelength, offsetFilter);
            // An empty or inverted range gives NaN for every logic, including Minimal and Maximal.
            if (range.IsEmpty || range.From > range.To)
            {
                return double.NaN;
            }

            switch (input.GDDLogic)
            {
                case SetOutputInputs.GddSetLogic.SuppliedValue:
                    // A supplied value is never clamped. It is used only when positions for it can
                    // be calculated under the same offset filter; otherwise the result is NaN.
                    return !double.IsNaN(input.GDD) && compressorCalculator.CalculateDispersionPositionsWithOffsetFilter(interaction, wavelength, input.GDD, offsetFilter).IsSuccess
                        ? input.GDD
                        : double.NaN;
                case SetOutputInputs.GddSetLogic.MinimalValue:
                    return range.From;
                case SetOutputInputs.GddSetLogic.MaximalValue:
                    return range.To;
                case SetOutputInputs.GddSetLogic.ValueWithFallbackToNearest:
                    if (double.IsNaN(input.GDD))
                    {
                        return double.NaN;
                    }
                    // The value is clamped into the range. With a range of -2000 to 5000, 8000
                    // gives 5000, -3000 gives -2000, and 1000 stays 1000.
                    return Math.Max(range.From, Math.Min(range.To, input.GDD));
                // None has already returned at the first check, so only values outside the enum
                // get here.
                default:
                    return double.NaN;
            }
        }

        /// <summary>
        /// True when a GDD message names a position of the GDD motor other than the one it is at,
        /// so the compressor changes its stage and the setting cannot be a fast one.
        /// </summary>
        public static bool CheckGDDMessagesRequireMovement(WavelengthCalculationResult gddPosition, Locator topas, Func<WavelengthSetterConfiguration> getConfig)
        {
            // No result, or a result without messages, means no stage change.
            if (gddPosition?.Messages == null)
            {
                return false;
            }

            // getConfig() is called inside the lambda, once for each motor checked until the GDD
            // motor index matches. If that motor is absent, the answer is false.
            var motor = topas.AllMotorsViewModel.Motors.FirstOrDefault(d => d.Motor.Index == getConfig().GDDMotorIndex)?.Motor;
            if (motor == null)
            {
                return false;
            }

            // Only messages with a messenger index inside the GDD range count. Each text is
            // matched, ignoring case, to a named position's Name or ShortName, and texts that
            // match none are ignored. One matched position that differs exactly from the actual
            // position makes the answer true.
            return gddPosition.Messages
                .Where(d => d.MessengerIndex >= CompressorCalculator.GDDMessengerMinIndex && d.MessengerIndex <= CompressorCalculator.GDDMessengerMaxIndex)
                .Select(message => motor.NamedPositions.FirstOrDefault(d =>
                    string.Equals(d.Name, message.Text, StringComparison.InvariantCultureIgnoreCase) ||
                    string.Equals(d.ShortName, message.Text, StringComparison.InvariantCultureIgnoreCase)))
                .Any(namedPosition => namedPosition != null && namedPosition.Position != motor.ActualPosition);
        }

        /// <summary>
        /// Closes the outputs and every other shutter of the setting; a shutter that cannot be
        /// reached fails the result.
        /// </summary>
        public static SetOutputResult CloseAllShutters(SetOutputResult output, ILogger logger, Locator topas,
            Func<WavelengthSetterConfiguration> getConfig, List<int> outputShutters)
        {
            // The output shutters are closed first. The returned result comes only from the call
            // for the other shutters.
            ShutterSetterHelper.SetOutputShutters(false, logger, outputShutters, topas);
            return ShutterSetterHelper.SetAllShuttersExceptOutput(false, topas, getConfig, logger, output);
        }

        /// <summary>
        /// Refreshes the channel's list of preset curves before a setting.
        /// </summary>
        public static OutputControlViewModel UpdateGDDPresetsInfo(OutputControlViewModel outputControl, Locator topas)
        {
            // Nothing is refreshed when the channel has no GDD settings or no interaction. The
            // channel is returned either way.
            if (outputControl.ChannelSettings.GddSettings != null &&
                !string.IsNullOrWhiteSpace(outputControl.ChannelSettings.GeneralSettings.Interaction))
            {
                outputControl.UpdateAvailableGDDPresets();
            }

            return outputControl;
        }

        public static bool CheckIfOutputHasGDDPresetCalibrationPoint(OutputControlViewModel outputControl, Locator topas)
        {
            // This needs an interaction, an active curve name and a set wavelength. The calculator
            // gives NaN when the active curve has no explicit point at the actual wavelength, so
            // NaN means false.
            if (!TryGetActiveCurve(outputControl, out var interaction, out var curve) || !outputControl.IsWavelengthSet)
            {
                return false;
            }

            return !double.IsNaN(outputControl.OutputServices.CompressorCalculator.GetGDDPresetIfExplicitPointExists(interaction, outputControl.ActualWavelength, curve));
        }

        /// <summary>
        /// Asks for the new curve's name; the curve starts empty and becomes the active one.
        /// </summary>
        public static async Task AddNewGDDPresetCalibrationCurve(OutputControlViewModel outputControl, Locator topas)
        {
            var interaction = outputControl.ChannelSettings.GeneralSettings.Interaction;
            // Without GDD settings or an interaction, no dialog is shown.
            if (outputControl.ChannelSettings.GddSettings == null || string.IsNullOrWhiteSpace(interaction))
            {
                return;
            }

            var name = await topas.ShowDialogProvider.GetUserInputAsync("New GDD preset curve", "Name of the curve", "");
            // A cancelled or blank name adds nothing.
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            // The trimmed name is used both to create the curve and as the active name. The list
            // is refreshed between those two steps.
            name = name.Trim();
            outputControl.OutputServices.CompressorCalculator.AddEmptyGDDPresetCurve(interaction, name);
            outputControl.UpdateAvailableGDDPresets();
            outputControl.ChannelSettings.GddSettings.ActiveGDDPresetCalibrationCurve = name;
        }

        /// <summary>
        /// Removes the active curve from the optical configuration once the user confirms.
        /// </summary>
        public static async Task DeleteSelectedGDDPresetCalibrationCurve(OutputControlViewModel outputControl, OutputConfiguration outputConfiguration, Locator topas)
        {
            if (!TryGetActiveCurve(outputControl, out var interaction, out var curve))
            {
                return;
            }

            // The active name is matched to an available curve's Type. When no curve matches, the
            // user is not asked.
            var preset = outputControl.OutputServices.CompressorCalculator.GetAvailableGDDPresetCurves(interaction).FirstOrDefault(d => d.Type == curve);
            if (preset == null)
            {
                return;
            }

            // Declining leaves the configuration untouched.
            if (!await topas.ShowDialogProvider.AskForConfirmationAsync("Delete GDD preset curve", $"Delete the GDD preset curve {curve} of {interaction}?"))
            {
                return;
            }

            // The whole optical configuration is read. Every interaction whose Type equals the
            // curve's BaseType is removed from each device, and the result is written back once.
            // The matches are copied with ToList first, so the collection is not changed while it
            // is being enumerated.
            var configurationAccess = new MotorsPositionCalculatorInputsViaLocator(topas);
            var configuration = configurationAccess.GetOpticalConfiguration();
            foreach (var device in configuration.OpticalDevices)
            {
                foreach (var toRemove in device.Interactions.Where(d => d.Type == preset.BaseType).ToList())
                {
                    device.Interactions.Remove(toRemove);
                }
            }

            configurationAccess.SetOpticalConfiguration(configuration);
            outputControl.UpdateAvailableGDDPresets();
        }

        /// <summary>
        /// Stores the channel's current wavelength and GDD as a point of the active curve.
        /// </summary>
        public static void SaveCurrentOutputAsGDDCurvePreset(OutputControlViewModel outputControl, Locator topas)
        {
            // A NaN current GDD saves nothing, as does an unset wavelength or a missing curve.
            if (!TryGetActiveCurve(outputControl, out var interaction, out var curve) || !outputControl.IsWavelengthSet || double.IsNaN(outputControl.CurrentGDD))
            {
                return;
            }

            // The point is stored at the actual wavelength, not the requested one.
            outputControl.OutputServices.CompressorCalculator.SavePointAsGDDPresetCurvePoint(interaction, outputControl.ActualWavelength, curve, outputControl.CurrentGDD);
            outputControl.UpdateAvailableGDDPresets();
        }

        public static void ClearCurrentOutputFromGDDPresetCurve(OutputControlViewModel outputControl, Locator topas)
        {
            if (!TryGetActiveCurve(outputControl, out var interaction, out var curve) || !outputControl.IsWavelengthSet)
            {
                return;
            }

            // Only the point at the actual wavelength of the active curve is removed; the current
            // GDD is not needed.
            outputControl.OutputServices.CompressorCalculator.ClearGDDPresetCurvePoint(interaction, outputControl.ActualWavelength, curve);
            outputControl.UpdateAvailableGDDPresets();
        }

        private static bool TryGetActiveCurve(OutputControlViewModel outputControl, out string interaction, out string curve)
        {
            // The curve name is null when the channel has no GDD settings. Both names must be
            // non-blank for the curve methods to act.
            interaction = outputControl.ChannelSettings.GeneralSettings.Interaction;
            curve = outputControl.ChannelSettings.GddSettings?.ActiveGDDPresetCalibrationCurve;
            return !string.IsNullOrWhiteSpace(interaction) && !string.IsNullOrWhiteSpace(curve);
        }
    }
}
