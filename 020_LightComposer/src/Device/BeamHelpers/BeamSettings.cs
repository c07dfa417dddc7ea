/*
 * Saves the stabilizer's current settings as indented JSON to the quadrant-specific settings file,
 * choosing what to do by the runtime type that GetSettings returns.
 */
using BeamPositioning.Dummy.DummyBeamStabilization;
using BeamPositioning.Models;
using Newtonsoft.Json;
using Serilog;
using System;
using Utils;

namespace LightComposer.Device.BeamHelpers
{
    static public class BeamSettings
    {
        public static void SaveBeamStabilizationSettings(IBeamStabilization outputBeamStabilizer, object settingsWriteLock, ConfigurationPaths configurationFilePaths, ILogger logger)
        {
            object currentSettings = outputBeamStabilizer.GetSettings();
            switch (currentSettings)
            {
                case StabilizationSystemSettings settings:
                    // The lock supplied by the caller keeps this write from overlapping others
                    // that take the same lock object.
                    lock (settingsWriteLock)
                    {
                        FileSystemHelpers.AtomicWriteAllText(configurationFilePaths.OutputBeamQuadrantsSpecificSettingsFile, JsonConvert.SerializeObject(settings, Formatting.Indented));
                    }
                    logger.Information("Updated beam stabilization settings were saved.");
                    break;
                // Settings of this type are accepted, but nothing is written to disk.
                case Settings settings:
                    break;
                default:
                    // Any other settings type throws, with the exception message naming that type.
                    throw new NotImplementedException(currentSettings.GetType().ToString());
            }
        }
    }
}
