/*
 * Detects changes in the stabilizer settings by comparing their JSON text with the text from the
 * previous call. The caller stores the returned string and passes it back in as the baseline on
 * the next call.
 */
using BeamPositioning.Models;
using LightComposer.Device.BeamHelpers;
using Newtonsoft.Json;
using Serilog;
using SettingsEntryWindowNamespace;
using BeamPositioning.Models.Extensions;


namespace LightComposer.Device.ConfigurationHelpers;

public static class SettingsHelper
{
	/// <summary>
	/// Check if the stabilizer settings have changed and save them if they have
	/// </summary>
	/// <returns>serialized BeamStabilization settings</returns>
	public static string CheckIfSettingsHaveChanged(string lastSerializedSettings, IBeamStabilization outputBeamStabilizer, object settingsWriteLock, ConfigurationPaths configurationFilePaths, ILogger logger)
	{
		var stabilizationSettings = outputBeamStabilizer.GetSettings();
		// With no baseline yet, the current settings only become the baseline and nothing is
		// saved, so the first call never writes.
		if (string.IsNullOrEmpty(lastSerializedSettings))
		{
			lastSerializedSettings = JsonConvert.SerializeObject(stabilizationSettings);
			return lastSerializedSettings;
		}
	
		var currentSerializedSettings = JsonConvert.SerializeObject(stabilizationSettings);
		// Identical JSON strings count as unchanged. Any difference in the serialized text,
		// including property order, triggers a save.
		if (currentSerializedSettings == lastSerializedSettings)
		{
			return lastSerializedSettings;
		}
	
		lastSerializedSettings = currentSerializedSettings;
		// The baseline is updated before saving and returned even if the save fails, so the same
		// change is not saved again on the next call.
		BeamSettings.SaveBeamStabilizationSettings(
			outputBeamStabilizer, settingsWriteLock, configurationFilePaths, logger);

		return lastSerializedSettings;
	}
}
