/*
 * Saves the beam stabilizer's current settings to the quadrants-specific settings file as indented
 * JSON. The write runs under a lock the caller supplies, so saves that use the same lock object
 * cannot interleave.
 */
using BeamPositioning.Models;
using LightComposer.Configuration;
using LightComposer.OutputControl.ChannelSettings;
using Newtonsoft.Json;
using QuadrantsBeamPositioning.Beam;
using Serilog;
using Utils;

namespace LightComposer.Device.Helpers.BeamHelpers
{
    public static class BeamSettings
    {
        public static void SaveBeamStabilizationSettings(IBeamStabilization outputBeamStabilizer, object settingsWriteLock, ConfigurationPaths configurationFilePaths,
            ILogger logger)
        {
            var settings = outputBeamStabilizer.GetSettings();
            // Only StabilizationSystemSettings can be saved; any other settings type throws
            // NotImplementedException with that type's name, before anything is written.
            if (settings is StabilizationSystemSettings quadrantsSettings)
            {
                lock (settingsWriteLock)
                {
                    FileSystemHelpers.AtomicWriteAllText(configurationFilePaths.OutputBeamQuadrantsSpecificSettingsFile,
                        JsonConvert.SerializeObject(quadrantsSettings, Formatting.Indented));
                }

                logger.Information("Updated beam stabilization settings were saved.");
            }
            else
            {
                throw new System.NotImplementedException(settings.GetType().ToString());
            }
        }
    }
}
