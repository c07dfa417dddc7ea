/*
 * Decides whether beam stabilization applies to an output, then moves the stabilizer to a start
 * position, records its current positions, or waits for its optimization to finish. The gate
 * passes only for a real, non-dummy stabilizer whose settings are enabled and whose valid ranges
 * are empty or include one matching the output's interaction and wavelength. Saved and looked-up
 * pre-positions share one map, keyed by wavelength plus an "interaction;GDD name" string. Because
 * saving and moving build the same key, a position stored after one setup can be reused when that
 * output is set again.
 */
using BeamPositioning.Dummy;
using BeamPositioning.Models;
using LightComposer.OutputControl.ChannelSettings;
using LightComposer.Setters.OutputSetter;
using LightComposer.Setters.OutputSetter.Models;
using Mint.OpticalSystem;
using Mint.Services;
using QuadrantsBeamPositioning.Calibration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LightComposer.Setters.BeamSetter
{
    public static class BeamSetterHelper
    {
        /// <summary>
        /// Picks the start position in priority order: a per-output guess from the map (only when
        /// UsePerOutputGuesses is set), then preferredToHome, then the stabilizer's default
        /// position; if none of these gives a position, the motors are left where they are.
        /// </summary>
        public static void MoveBeamSteeringMotorsToInitialPosition(SetOutputResult output, PrePositionMap beamPrePosMap, BeamPositioning.Models.IBeamStabilization outputBeamStabilization, OutputBeamStabilizationSettings outputBeamStabilizationSettings, DoubleXYPositions preferredToHome = null)
        {
            if (!IsBeamStabilizationEnabledAndValid(output.InteractionToUse, output.Wavelength, outputBeamStabilization, outputBeamStabilizationSettings))
            {
                return;
            }

            DoubleXYPositions toMove = null;

            if (outputBeamStabilizationSettings.UsePerOutputGuesses)
            {
                string key = GetBeamPrePositionMapKey(output.InteractionToUse, output.GDDPosition);
                // A null result here falls through to the next source below.
                toMove = beamPrePosMap.TryGetBestMatch(output.Wavelength, key);
            }

            if (toMove == null && preferredToHome != null)
            {
                toMove = preferredToHome;
            }

            if (toMove == null && outputBeamStabilization.HasDefaultPosition)
            {
                toMove = outputBeamStabilization.DefaultPosition;
            }

            if (toMove == null)
            {
                return;
            }

            outputBeamStabilization.MoveToPositions(toMove);
        }

        /// <summary>
        /// An empty ValidRanges list allows every interaction and wavelength. Otherwise at least
        /// one range must match the interaction type and also contain the wavelength.
        /// </summary>
        public static bool IsBeamStabilizationEnabledAndValid(string interaction, double wavelength, IBeamStabilization outputBeamStabilization, OutputBeamStabilizationSettings outputBeamStabilizationSettings)
        {
            if (outputBeamStabilization == null || outputBeamStabilization is DummyBeamStabilization)
            {
                return false;
            }

            if (!outputBeamStabilizationSettings.IsEnabled)
            {
                return false;
            }

            if (outputBeamStabilizationSettings.ValidRanges.Count == 0)
            {
                return true;
            }

            bool isValid = outputBeamStabilizationSettings.ValidRanges.Where(
                        d => InteractionSH.DoesExpandedInteractionMatch(d.Type, interaction) && d.Range.IsValueInRange(wavelength)).Any();

            return isValid;
        }

        /// <summary>
        /// Only the first message whose MessengerIndex lies in the GDD range is used. For example,
        /// interaction "SH" with GDD text "pos1" gives "SH;POS1". A null result, null messages or
        /// no GDD message gives "SH;WLONLY".
        /// </summary>
        public static string GetBeamPrePositionMapKey(string interaction, WavelengthCalculationResult wavelengthCalculationResult)
        {
            string positionKey = "WLONLY";
            var gddMessage = wavelengthCalculationResult?.Messages?.FirstOrDefault(d => d.MessengerIndex >= CompressorCalculator.GDDMessengerMinIndex && d.MessengerIndex <= CompressorCalculator.GDDMessengerMaxIndex);

            if (gddMessage != null)
            {
                // Uppercasing makes keys that differ only in the case of the message text map to
                // the same entry.
                positionKey = gddMessage.Text.ToUpperInvariant();
            }

            string key = interaction + ";" + positionKey;
            return key;
        }

        public static void SaveCurrentBeamMirrorPositionsAsPrePosition(SetOutputResult output, PrePositionMap beamPrePosMap, BeamPositioning.Models.IBeamStabilization outputBeamStabilization, OutputBeamStabilizationSettings outputBeamStabilizationSettings)
        {
            if (!IsBeamStabilizationEnabledAndValid(output.InteractionToUse, output.Wavelength, outputBeamStabilization, outputBeamStabilizationSettings))
            {
                return;
            }

            string key = GetBeamPrePositionMapKey(output.InteractionToUse, output.GDDPosition);
            // Stores the actual stabilizer positions under the same wavelength and key that
            // MoveBeamSteeringMotorsToInitialPosition looks up.
            beamPrePosMap.Add(output.Wavelength, key, outputBeamStabilization.GetActualStabilizerPositions());
        }

        /// <summary>
        /// Returns true when stabilization is off or not valid for this output, so callers are not
        /// blocked by it.
        /// </summary>
        public static async Task<bool> WaitForOutputBeamStabilization(SetOutputResult output, IBeamStabilization outputBeamStabilization, OutputBeamStabilizationSettings outputBeamStabilizationSettings, CancellationToken cancel)
        {
            if (!IsBeamStabilizationEnabledAndValid(output.InteractionToUse, output.Wavelength, outputBeamStabilization, outputBeamStabilizationSettings))
            {
                return true;
            }

            while (true)
            {
                if (!outputBeamStabilization.IsSingleOptimizationRunning)
                {
                    break;
                }

                if (cancel.IsCancellationRequested)
                {
                    break;
                }

                // Cancellation is checked before each 100 ms delay, but cancellation that arrives
                // during the delay makes Task.Delay throw instead of reaching the break.
                await Task.Delay(100, cancel);
            }

            // After a break, including one caused by cancellation, the result depends only on
            // whether the beam is within the inner or the outer bounds.
            return outputBeamStabilization.IsBeamWithinInnerBounds || outputBeamStabilization.IsBeamWithinOuterBounds;
        }
    }
}
