/*
 * Loads configuration from disk. Every subfolder of the channels folder that holds General.json
 * becomes a ChannelSettings, and the optional beam steering, GDD, external attenuator and output
 * preset files are read only when they exist. A missing optional file leaves its property as
 * ChannelSettings initializes it. The startup preset file is read separately and only if it is
 * present.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using LightComposer.Attenuator;
using LightComposer.Configuration;
using LightComposer.OutputControl.ChannelSettings;
using Newtonsoft.Json;
using Serilog;

namespace LightComposer.Device.Helpers
{
    public static class ConfigurationReader
    {
        public static List<ChannelSettings> ReadChannelsGeneralConfigs(ConfigurationPaths configurationFilePaths, ILogger logger)
        {
            // Only the immediate subfolders are scanned; files lying directly in the channels
            // folder are ignored.
            var channelsFolder = Directory.GetDirectories(configurationFilePaths.ChannelsFolder);

            List<ChannelSettings> channelSettingsList = new List<ChannelSettings>();

            foreach (var channelFolder in channelsFolder)
            {
                // A folder without General.json is logged as a warning and skipped, so it adds no
                // channel to the list.
                if (!File.Exists(Path.Combine(channelFolder, "General.json")))
                {
                    logger.Warning("Could not find channel general settings file in: " + channelFolder);
                    continue;
                }

                var channelSettings = new  ChannelSettings
                {
                    GeneralSettings = JsonConvert.DeserializeObject<GeneralChannelSettings>(File.ReadAllText(Path.Combine(channelFolder, "General.json")))
                };

                // Each optional file is checked and read on its own, so any mix of them can be
                // present; BeamSteeringSettings.json fills OutputBeamStabilizationSettings.
                if (File.Exists(Path.Combine(channelFolder, "BeamSteeringSettings.json")))
                {
                    channelSettings.OutputBeamStabilizationSettings =
                        JsonConvert.DeserializeObject<OutputBeamStabilizationSettings>(File.ReadAllText(Path.Combine(
                            channelFolder,
                            "BeamSteeringSettings.json")));
                }

                if (File.Exists(Path.Combine(channelFolder, "GDDSettings.json")))
                {
                    channelSettings.GddSettings =
                        JsonConvert.DeserializeObject<GddSettings>(File.ReadAllText(Path.Combine(channelFolder, "GDDSettings.json")));
                }

                if (File.Exists(Path.Combine(channelFolder, "ExternalAttenuatorControl.json")))
                {
                    channelSettings.ExternalAttenuatorSettings =
                        JsonConvert.DeserializeObject<ExternalAttenuatorSettings>(File.ReadAllText(Path.Combine(channelFolder, "ExternalAttenuatorControl.json")));
                }

                if (File.Exists(Path.Combine(channelFolder, "OutputPresets.json")))
                {
                    channelSettings.OutputPresets =
                        JsonConvert.DeserializeObject<ObservableCollection<OutputPreset>>(File.ReadAllText(Path.Combine(channelFolder, "OutputPresets.json")));
                }

                channelSettingsList.Add(channelSettings);
            }

            // Folders come back in file-system order, so the list is sorted by ChannelId; for
            // example, folders yielding ids 2, 0, 1 are returned as 0, 1, 2.
            return channelSettingsList.OrderBy(x => x.GeneralSettings.ChannelId).ToList();
        }

        public static StartupPreset ReadStartupPreset(ConfigurationPaths configurationFilePaths)
        {
            var presetFileName = configurationFilePaths.StartupPresetFile;
            // Null tells the caller that no startup preset file exists.
            if (!File.Exists(presetFileName))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<StartupPreset>(File.ReadAllText(presetFileName));
        }
    }
}
