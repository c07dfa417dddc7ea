/*
 * Resolves where a device's JSON settings files live and finds which devices have settings on
 * disk. A device is either explicit, with its folder under a "Devices" folder in the global
 * configuration folder, or implicit, with its folder nested under its own self-hosted server
 * folder. The constructor picks one root from the serial number and explicit flag, and every file
 * path property is combined from that root. ScanForDevices builds the DeviceConfigurationInfo
 * values that this constructor takes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Utils;

namespace LightComposer.Configuration
{
	public class ConfigurationPaths
	{
		public string OutputBeamQuadrantsSpecificSettingsFile => Path.Combine(DeviceConfigurationFolder, "OutputBeamQuadrants.json");
		public string BeamPositionPrePosFile => Path.Combine(DeviceConfigurationFolder, "OutputBeamPrePos.json");
		public string MainConfigurationFile => Path.Combine(DeviceConfigurationFolder, "Main.json");
		public string StartupPresetFile => Path.Combine(DeviceConfigurationFolder, "StartupPreset.json");
		public string WavelengthSetterConfigurationFile => Path.Combine(DeviceConfigurationFolder, "WavelengthSetter.json");
		public string TriggerSettingsFileLocation => Path.Combine(DeviceConfigurationFolder, "TriggerSettings.json");

		private static string ExplicitConfigurationFolder => Globals.ConfigurationFolder;
		private static string ExplicitAllDeviceConfigurationFolder => Path.Combine(ExplicitConfigurationFolder, "Devices");
		private bool IsExplicitConfiguration { get; }


		public string DeviceConfigurationFolder { get; }

		public string ChannelsFolder => Path.Combine(DeviceConfigurationFolder, "Channels");

		private static string WinTopas4SelfHostsFolder => Globals.SelfHostedServersFolder;
		private static string ImplicitDeviceConfigurationFolder(string deviceSN) => Path.Combine(WinTopas4SelfHostsFolder, deviceSN, "Configuration", "Settings", "LightComposer");
		private static string ExplicitDeviceConfigurationFolder(string deviceSN) => Path.Combine(ExplicitAllDeviceConfigurationFolder, deviceSN);

		private string DeviceSerialNumber { get; }

		/// <summary>
		/// Throws ArgumentException for a null, empty or whitespace serial number before any path
		/// is built.
		/// </summary>
		public ConfigurationPaths(DeviceConfigurationInfo conf)
		{
			if (string.IsNullOrWhiteSpace(conf.SerialNumber))
			{
				throw new ArgumentException("serial number is invalid");
			}

			IsExplicitConfiguration = conf.IsExplicit;
			DeviceSerialNumber = conf.SerialNumber;
			DeviceConfigurationFolder = IsExplicitConfiguration ? ExplicitDeviceConfigurationFolder(DeviceSerialNumber) : ImplicitDeviceConfigurationFolder(DeviceSerialNumber);
		}

		/// <summary>
		/// Every subfolder counts as an explicit device unless its name starts with "_". No
		/// Main.json check is made here, unlike the embedded scan. A missing root gives an empty
		/// list rather than an exception.
		/// </summary>
		private static IEnumerable<string> ScanForExplicitDevices()
		{
			if (!Directory.Exists(ExplicitAllDeviceConfigurationFolder))
			{
				return new List<string>();
			}

			// Applying Path.GetFileName again to a bare folder name leaves it unchanged.
			return Directory.EnumerateDirectories(ExplicitAllDeviceConfigurationFolder)
				.Select(Path.GetFileName)
				.Where(d => !d.StartsWith("_"))
				.Select(Path.GetFileName).ToList();
		}

		/// <summary>
		/// A server subfolder counts only if its name does not start with "_" and its implicit
		/// settings folder already holds Main.json. For example, "_old" is dropped, and "X1" is
		/// kept only if X1\Configuration\Settings\LightComposer\Main.json exists.
		/// </summary>
		private static IEnumerable<string> ScanForEmbeddedDevices()
		{
			if (!Directory.Exists(WinTopas4SelfHostsFolder))
			{
				return new List<string>();
			}

			return Directory.EnumerateDirectories(WinTopas4SelfHostsFolder)
				.Select(Path.GetFileName)
				.Where(d => !d.StartsWith("_"))
				.Select(Path.GetFileName)
				.ToList()
				.Where(d => File.Exists(Path.Combine(ImplicitDeviceConfigurationFolder(d), "Main.json")))
				.ToList();
		}

		/// <summary>
		/// Explicit and implicit results are merged and sorted by serial number. A serial found in
		/// both trees yields two entries, one per flag.
		/// </summary>
		public static List<DeviceConfigurationInfo> ScanForDevices()
		{
			var explicitDevices = ScanForExplicitDevices();
			var implicitDevices = ScanForEmbeddedDevices();

			var all = new List<DeviceConfigurationInfo>();

			all.AddRange(explicitDevices.Select(d => new DeviceConfigurationInfo(d, isExplicit: true)));
			all.AddRange(implicitDevices.Select(d => new DeviceConfigurationInfo(d, isExplicit: false)));

			return all.OrderBy(d => d.SerialNumber).ToList();
		}

		/// <summary>
		/// An existing file is never overwritten. Otherwise the parent folder is created and value
		/// is written as indented JSON through the atomic write helper.
		/// </summary>
		public static void CreateDefaultFileIfNotExists<T>(string file, T value) where T : new()
		{
			if (File.Exists(file))
			{
				return;
			}

			Directory.CreateDirectory(Path.GetDirectoryName(file) ?? string.Empty);
			FileSystemHelpers.AtomicWriteAllText(file, JsonConvert.SerializeObject(value, Formatting.Indented));
		}
	}
}
