/*
 * Detects changes in the beam stabilizer's settings by comparing their JSON with the last
 * serialized form the caller holds, and saves them through BeamSettings when they differ. The
 * caller must keep the returned string and pass it back on the next call.
 */
using BeamPositioning.Models;
using LightComposer.Configuration;
using LightComposer.Device.Helpers.BeamHelpers;
using LightComposer.OutputControl.ChannelSettings;
using Newtonsoft.Json;
using QuadrantsBeamPositioning.Beam;
using Serilog;
using Utils;

namespace LightComposer.Device.Helpers.ConfigurationHelpers
{
    public static class SettingsHelper
    {
        public static string CheckIfSettingsHaveChanged(string lastSerializedSettings,
            IBeamStabilization outputBeamStabilizer,
            object settingsWriteLock,
            ConfigurationPaths configurationFilePaths,
            ILogger logger)
        {
            var settings = outputBeamStabilizer.GetSettings();

            // On the first call (null or empty baseline) the current settings become the baseline
            // and nothing is saved.
            if (string.IsNullOrEmpty(lastSerializedSettings))
            {
                lastSerializedSettings = JsonConvert.SerializeObject(settings);
                return lastSerializedSettings;
            }

            // Equal JSON means nothing changed, so the same string is returned and the file is not
            // touched.
            if (JsonConvert.SerializeObject(settings) == lastSerializedSettings)
            {
                return lastSerializedSettings;
            }

            lastSerializedSettings = JsonConvert.SerializeObject(settings);
            BeamHelpers.BeamSettings.SaveBeamStabilizationSettings(outputBeamStabilizer,
                settingsWriteLock, configurationFilePaths,
                logger);

            return lastSerializedSettings;
        }
    }
}
