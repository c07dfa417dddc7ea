/*
 * Keeps the main configuration file in step with the configuration in memory. One path runs the
 * migrator and rewrites the file only when the migration changed something. The other takes the
 * edited configuration from a property editor, saves it and asks whether to restart the
 * application so the changes take effect.
 */
using LightComposer.Configuration;
using LightComposer.OutputControl;
using LightComposer.OutputControl.ChannelSettings;
using Newtonsoft.Json;
using Serilog;
using System.Threading.Tasks;
using VisualPropertyEditor;
using Utils;

namespace LightComposer.Device.Helpers.ConfigurationHelpers
{
    public static class ConfigurationMigration
    {
        public static ExtendedOPAConfiguration MigrateMainConfig(ExtendedOPAConfiguration initialMainConfiguration, string mainConfigurationFile)
        {
            var (changed, mainConfiguration) =
                new ExtendedOPAConfigurationConfigurationMigrator().Migrate(initialMainConfiguration);
            // A null return means no migration was needed and the file was not rewritten.
            if (!changed)
            {
                return null;
            }

            // ExcludeObsoletePropertiesResolver leaves obsolete properties out of the rewritten
            // file, whereas SaveConfiguration uses the default serializer settings.
            var updatedConfig = JsonConvert.SerializeObject(mainConfiguration, new JsonSerializerSettings()
            {
                ContractResolver = new ExcludeObsoletePropertiesResolver(),
                Formatting = Formatting.Indented
            });
            
            FileSystemHelpers.AtomicWriteAllText(mainConfigurationFile,
                updatedConfig);
            return mainConfiguration;
        }

        public static async Task SaveConfiguration(PropertyEditor configurationEditor, ILogger logger, string mainConfigurationFile, IMainWindowServices injectedWindowServices)
        {
            var newConfiguration = configurationEditor?.GetWrittenConfiguredClass() as ExtendedOPAConfiguration;
            // When the editor is null or its result is not an ExtendedOPAConfiguration, nothing is
            // written and no restart prompt is shown.
            if (newConfiguration == null)
            {
                return;
            }

            FileSystemHelpers.AtomicWriteAllText(mainConfigurationFile,
                JsonConvert.SerializeObject(newConfiguration,
                    Formatting.Indented));
            logger.Information("Main configuration successfully saved");
            if (await injectedWindowServices.Confirm(
                "Would you like to restart LightComposer for changes to take effect?",
                "Confirm"))
            {
                injectedWindowServices.RestartApplication();
            }
        }
    }
}
