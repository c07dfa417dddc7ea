using Garlic;
using System;
using System.Linq;

namespace LightComposer.Device.LaserHelpers;

public static class LaserCheckers
{
	/// <summary>
	/// Stating the pump laser is not quite right. It says it is ready, 
	/// when it is it finished its transition to the final state. Also, 
	/// it is ready if it is in "Single-Shot" mode, which is enough for
	/// most other software decisions about it. But here we are interested
	/// in knowing if the laser is really ready to be operated to do 
	/// our measurements in the stable state. This function does it.
	/// </summary>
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

		// Preset names match case-insensitively and ignoring surrounding spaces. Zero or several
		// matches count as not ready.
		var pumpPresets = topas.LaserControlViewModel.Presets.Where(d => d.Name.ToLowerInvariant().Trim() == requiredPreset.ToLowerInvariant().Trim()).ToList();
        if (pumpPresets.Count != 1)
        {
			return false;
        }

        if (topas.LaserControlViewModel.IsLaserInTransition)
        {
			return false;
        }

        // Only actual emission counts as ready. Any other status returns false.
        if (topas.LaserControlViewModel.FullState.ActualStatus != BasicLaserInterface.LaserStatus.EmissionOn)
        {
			return false;
        }

		var presetIndex = topas.LaserControlViewModel?.FullState?.SelectedPresetIndex;
		// Ready only when the selected preset is exactly the one required by the optical
		// configuration.
		if (presetIndex != null && presetIndex == pumpPresets.Single().PresetIndex)
		{
            return true;
        }

        return false;
	}
}
