/*
 * Moves the main configuration forward to the current format and writes user edits back to disk.
 * Migration writes its result only when the migrator reports a change. Saving takes the object
 * produced by the property editor, writes it, and then offers a restart so the new values take
 * effect. Both paths write through FileSystemHelpers.AtomicWriteAllText.
 */
using LightComposer.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Serilog;
using System;
using System.Threading.Tasks;
using System.Windows.Controls.Primitives;
using Utils;
using VisualPropertyEditor;

namespace LightComposer.Device.ConfigurationHelpers;

public static class ConfigurationMigration
{
	/// <summary>
	/// Update old configuration files to the last stored version
	/// </summary>
	public static ExtendedOPAConfiguration MigrateMainConfig(ExtendedOPAConfiguration initialMainConfiguration, string mainConfigurationFile)
	{
		var (migratedMainConfiguration, mainConfiguration) = new ExtendedOPAConfigurationConfigurationMigrator().Migrate(initialMainConfiguration);
		// A null return means nothing was migrated and the file on disk was left untouched.
		if (!migratedMainConfiguration) return null;

		var jSettings = new JsonSerializerSettings
		{
			ContractResolver = new ExcludeObsoletePropertiesResolver(),
			Formatting = Formatting.Indented
		};

		FileSystemHelpers.AtomicWriteAllText(mainConfigurationFile, JsonConvert.SerializeObject(mainConfiguration, jSettings));
		return mainConfiguration;
	}

	public static async Task SaveConfiguration(
		PropertyEditor configurationEditor,
		ILogger logger, 
		string mainConfigurationFile,
		IMainWindowServices injectedWindowServices)
	{
		var mainConfiguration_afterEdit = configurationEditor?.GetWrittenConfiguredClass() as ExtendedOPAConfiguration;
		// A missing editor, or an edited object of another type, ends the save without writing,
		// logging or asking the user anything.
		if (mainConfiguration_afterEdit == null)
		{
			return;
		}

		FileSystemHelpers.AtomicWriteAllText(mainConfigurationFile, JsonConvert.SerializeObject(mainConfiguration_afterEdit, Formatting.Indented));

		logger.Information("Main configuration successfully saved");

		// The restart prompt only appears after the file has been written, so declining it still
		// keeps the saved configuration.
		bool restart = await injectedWindowServices.Confirm($"Would you like to restart LightComposer for changes to take effect?", "Confirm");
		if (restart)
		{
			injectedWindowServices.RestartApplication();
		}
	}
}
