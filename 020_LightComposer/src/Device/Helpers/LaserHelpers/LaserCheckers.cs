/*
 * Decides whether the pump laser is ready. In order, it requires a connection, a non-blank
 * required preset name, exactly one preset with that name, no transition in progress, a
 * RunsOnPreset status, and a selected preset index equal to that preset's index.
 */
using System.Linq;
using Garlic;

namespace LightComposer.Device.Helpers.LaserHelpers
{
    public static class LaserCheckers
    {
        public static bool DecidePumpLaserIsReady(Locator topas)
        {
            if (!topas.LaserControlViewModel.IsConnected)
            {
                return false;
            }

            var requiredPreset = topas.EditorViewModel.OpticalConfiguration.RequiredPumpConfiguration;
            if (string.IsNullOrWhiteSpace(requiredPreset))
            {
                return false;
            }

            var presets = topas.LaserControlViewModel.Presets
                .Where(d => d.Name.ToLowerInvariant().Trim() == requiredPreset.ToLowerInvariant().Trim()).ToList();
            if (presets.Count != 1)
            {
                return false;
            }

            if (topas.LaserControlViewModel.IsLaserInTransition)
            {
                return false;
            }

            if (topas.LaserControlViewModel.FullState.ActualStatus !=
                BasicLaserInterface.LaserStatus.RunsOnPreset)
            {
                return false;
            }

            var index = topas.LaserControlViewModel?.FullState?.SelectedPresetIndex;
            // A null selected index is replaced by -100000 before the comparison.
            return (index ?? -100000) == presets.Single().PresetIndex;
        }
    }
}
