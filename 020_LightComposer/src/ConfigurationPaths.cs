/*
 * Works out where one device's JSON settings files live and finds which devices have such settings
 * on disk. A device is explicit, with its folder under "Devices" in the global configuration
 * folder, or implicit, with its folder nested in a per-serial-number tree under a fixed
 * self-hosted server folder. The constructor picks one of these folders, and each file property
 * joins a fixed file name to it. ScanForDevices gathers serial numbers from both roots and sorts
 * them. CreateDefaultFileIfNotExists writes an indented JSON default only when the file is absent.
 */
using LightComposer.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utils;

namespace LightComposer {
  public class ConfigurationPaths {

    /// <summary>
    /// The name follows a space, so "A" gives "AttenuatorUserPreferences A.json" in the device
    /// folder.
    /// </summary>
    public string AttenuatorUserPreferencesConfigurationFile(string name) {
      return Path.Combine(DeviceConfigurationFolder, "AttenuatorUserPreferences " + name + ".json");
    }

    public string OutputBeamQuadrantsSpecificSettingsFile => Path.Combine(DeviceConfigurationFolder, "OutputBeamQuadrants.json");
    public string BeamPositionPrePosFile => Path.Combine(DeviceConfigurationFolder, "OutputBeamPrePos.json");
    public string MainConfigurationFile => Path.Combine(DeviceConfigurationFolder, "Main.json");
    public string WavelengthSetterConfigurationFile => Path.Combine(DeviceConfigurationFolder, "WavelengthSetter.json");
    public string UserPreferencesConfigurationFile => Path.Combine(DeviceConfigurationFolder, "UserPreferences.json");
    public string DeviceConfigurationFolder { get; }

    static string ExplicitConfigurationFolder => Globals.ConfigurationFolder;
    static string ExplicitAllDeviceConfigurationFolder => Path.Combine(ExplicitConfigurationFolder, "Devices");
    bool IsExplicitConfiguration { get; }
    static string WinTopas4SelfHostsFolder => @"C:\Programs\WinTopas4\Resources\SelfHostedServer\";

    static string ImplicitDeviceConfigurationFolder(string deviceSN) =>
       Path.Combine(WinTopas4SelfHostsFolder, deviceSN, "Configuration", "Settings", "LightComposer");
    static string ExplicitDeviceConfigurationFolder(string deviceSN) =>
       Path.Combine(ExplicitAllDeviceConfigurationFolder, deviceSN);

    string DeviceSerialNumber { get; }

    /// <summary>
    /// Rejects a null, empty or whitespace serial number before any state is set. The folder is
    /// chosen once here, because DeviceConfigurationFolder has no setter.
    /// </summary>
    public ConfigurationPaths(DeviceConfigurationInfo conf) {
      if (string.IsNullOrWhiteSpace(conf.SerialNumber)) {
        throw new ArgumentException("serial number is invalid");
      }
      IsExplicitConfiguration = conf.IsExplicit;
      DeviceSerialNumber = conf.SerialNumber;
      DeviceConfigurationFolder = IsExplicitConfiguration
        ? ExplicitDeviceConfigurationFolder(DeviceSerialNumber)
        : ImplicitDeviceConfigurationFolder(DeviceSerialNumber);
    }

    /// <summary>
    /// Returns an empty list when the Devices root is missing. Any subfolder not starting with an
    /// underscore counts as a device, whether or not it holds files.
    /// </summary>
    static IEnumerable<string> ScanForExplicitDevices() {
      if (!Directory.Exists(ExplicitAllDeviceConfigurationFolder)) {
        return new List<string>();
      }
      return Directory.EnumerateDirectories(ExplicitAllDeviceConfigurationFolder)
        .Select(Path.GetFileName)
        .Where(d => !d.StartsWith("_"))
        .Select(Path.GetFileName)
        .ToList();
    }

    /// <summary>
    /// Stricter than the explicit scan: a serial-number folder counts only if its nested
    /// LightComposer settings folder already contains Main.json.
    /// </summary>
    static IEnumerable<string> ScanForEmbeddedDevices() {
      if (!Directory.Exists(WinTopas4SelfHostsFolder)) {
        return new List<string>();
      }
      return
        Directory.EnumerateDirectories(WinTopas4SelfHostsFolder)
          .Select(Path.GetFileName)
          .Where(d => !d.StartsWith("_"))
          .Select(Path.GetFileName)
          .ToList()
          .Where(d => File.Exists(Path.Combine(ImplicitDeviceConfigurationFolder(d), "Main.json")))
          .ToList();
    }

    public static List<DeviceConfigurationInfo> ScanForDevices() {
      IEnumerable<string> explicitDevices = ScanForExplicitDevices();
      IEnumerable<string> implicitDevices = ScanForEmbeddedDevices();
      List<DeviceConfigurationInfo> x = new List<DeviceConfigurationInfo>();
      x.AddRange(explicitDevices.Select(d => new DeviceConfigurationInfo(d, isExplicit: true)));
      x.AddRange(implicitDevices.Select(d => new DeviceConfigurationInfo(d, isExplicit: false)));
      // A serial number found under both roots is listed twice, once per kind. OrderBy is stable,
      // so for "A1" in both, the explicit entry comes first.
      return x.OrderBy(d => d.SerialNumber).ToList();
    }

    public static void CreateDefaultFileIfNotExists<T>(string file, T value) where T : new() {
      if (File.Exists(file)) {
        return;
      }
      // Creates any missing parent folders so that the atomic write has a directory to write into.
      Directory.CreateDirectory(Path.GetDirectoryName(file) ?? string.Empty);
      FileSystemHelpers.AtomicWriteAllText(file, JsonConvert.SerializeObject(value, Formatting.Indented));
    }
  }
}
