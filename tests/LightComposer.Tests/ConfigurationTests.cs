/*
 * Checks how device configurations are found on disk and read. The constructor points
 * Globals.ConfigurationFolder and SelfHostedServersFolder at a fresh temp root, and Dispose
 * restores them and deletes the root. The collection attribute keeps these tests from running at
 * the same time as others in the same collection that touch these globals. The tests cover
 * scanning for devices, reading the main configuration with defaults for missing files, channel
 * order with optional files, and the startup preset.
 */
using System;
using System.IO;
using System.Linq;
using LightComposer;
using LightComposer.Configuration;
using LightComposer.Device;
using LightComposer.Device.Helpers;
using Newtonsoft.Json;
using Serilog;
using Xunit;

[Collection("LightComposer globals")]
public class ConfigurationTests : IDisposable
{
    /// <summary>
    /// xunit creates a new instance for each test, so each test gets its own GUID-named root.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "lc-config-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The previous global folders are captured before the constructor replaces them, so Dispose
    /// can put them back.
    /// </summary>
    readonly string oldConfigurationFolder = Globals.ConfigurationFolder;
    readonly string oldServersFolder = Globals.SelfHostedServersFolder;

    public ConfigurationTests()
    {
        Globals.ConfigurationFolder = Path.Combine(root, "Configuration");
        Globals.SelfHostedServersFolder = Path.Combine(root, "Servers");
    }

    public void Dispose()
    {
        Globals.ConfigurationFolder = oldConfigurationFolder;
        Globals.SelfHostedServersFolder = oldServersFolder;
        // A test may never create the root, so it is deleted only if it exists.
        if (Directory.Exists(root))
            Directory.Delete(root, true);
    }

    [Fact]
    public void ScanFindsExplicitDevicesAndServersWithTheirMainConfiguration()
    {
        Directory.CreateDirectory(Path.Combine(Globals.ConfigurationFolder, "Devices", "LC200"));
        // _Template sits beside real device folders and is not expected among the results.
        Directory.CreateDirectory(Path.Combine(Globals.ConfigurationFolder, "Devices", "_Template"));
        Directory.CreateDirectory(Path.Combine(Globals.SelfHostedServersFolder, "LC100", "Configuration", "Settings", "LightComposer"));
        File.WriteAllText(Path.Combine(Globals.SelfHostedServersFolder, "LC100", "Configuration", "Settings", "LightComposer", "Main.json"), "{}");
        // LC300 has a server folder but no Main.json under it.
        Directory.CreateDirectory(Path.Combine(Globals.SelfHostedServersFolder, "LC300"));

        var devices = ConfigurationPaths.ScanForDevices();

        // Only LC100 and LC200 are found: the _Template folder and LC300, which has no Main.json,
        // are left out.
        Assert.Equal(new[] { "LC100", "LC200" }, devices.Select(d => d.SerialNumber));
        // The device found only as a server with a Main.json is not explicit; the one in the
        // Devices folder is.
        Assert.False(devices[0].IsExplicit);
        Assert.True(devices[1].IsExplicit);
    }

    [Fact]
    public void DeviceConfigurationIsReadAndMissingFilesGetTheirDefaults()
    {
        var info = new DeviceConfigurationInfo("LC200", true);
        var paths = new ConfigurationPaths(info);
        Directory.CreateDirectory(paths.DeviceConfigurationFolder);
        // Only the main configuration file is written; every other file is missing when Read runs.
        File.WriteAllText(paths.MainConfigurationFile, JsonConvert.SerializeObject(new ExtendedOPAConfiguration { RestServicesPort = 35999, AllowRemoteControl = true }));

        var configuration = DeviceConfiguration.Read(info);

        Assert.Equal(35999, configuration.MainConfiguration.RestServicesPort);
        Assert.True(configuration.MainConfiguration.AllowRemoteControl);
        // Reading creates the missing wavelength-setter file with its defaults, whose tries count
        // is 1.
        Assert.True(File.Exists(paths.WavelengthSetterConfigurationFile));
        Assert.Equal(1, configuration.WavelengthSetterConfiguration.TriesToSetWavelength);
        Assert.True(configuration.DeviceIsNotReady);
    }

    [Fact]
    public void MissingDeviceFolderIsReportedAsSuch()
    {
        // A device folder that does not exist throws instead of being filled with defaults.
        Assert.Throws<DirectoryNotFoundException>(() => DeviceConfiguration.Read(new DeviceConfigurationInfo("NOPE", true)));
    }

    [Fact]
    public void ChannelsAreReadInChannelIdOrderWithTheirOptionalFiles()
    {
        var paths = new ConfigurationPaths(new DeviceConfigurationInfo("LC200", true));
        // The folder names and the channel IDs run in opposite orders: IDL carries ChannelId 2 and
        // SIG carries 1.
        WriteChannel(paths, "IDL", "{ \"ChannelName\": \"Idler\", \"Interaction\": \"IDL\", \"ChannelId\": 2 }");
        WriteChannel(paths, "SIG", "{ \"ChannelName\": \"Signal\", \"Interaction\": \"SIG\", \"ChannelId\": 1 }");
        File.WriteAllText(Path.Combine(paths.ChannelsFolder, "IDL", "GDDSettings.json"), "{ \"NewWavelengthGDDLogic\": \"Maximum\", \"ActiveGDDPresetCalibrationCurve\": \"40X\" }");
        File.WriteAllText(Path.Combine(paths.ChannelsFolder, "IDL", "OutputPresets.json"), "[ { \"Wavelength\": 1300, \"GDD\": -2000, \"AttenuatorPower\": 40 } ]");
        // This folder has no General.json, and it is absent from the two channels asserted below.
        Directory.CreateDirectory(Path.Combine(paths.ChannelsFolder, "Empty"));

        var channels = ConfigurationReader.ReadChannelsGeneralConfigs(paths, new LoggerConfiguration().CreateLogger());

        // Channels come back ordered by ChannelId, Signal (1) before Idler (2), not by folder
        // name.
        Assert.Equal(new[] { "Signal", "Idler" }, channels.Select(d => d.GeneralSettings.ChannelName));
        // Signal has no GDDSettings.json, so its GDD settings are null instead of a default
        // object.
        Assert.Null(channels[0].GddSettings);
        Assert.Equal(LightComposer.Preferences.NewWavelengthGddLogic.Maximum, channels[1].GddSettings.NewWavelengthGDDLogic);
        Assert.Equal("40X", channels[1].GddSettings.ActiveGDDPresetCalibrationCurve);
        Assert.Equal(-2000, Assert.Single(channels[1].OutputPresets).GDD);
    }

    [Fact]
    public void StartupPresetIsReadWhenPresentAndNullOtherwise()
    {
        var paths = new ConfigurationPaths(new DeviceConfigurationInfo("LC200", true));
        // Before the device folder exists, reading the preset returns null without throwing.
        Assert.Null(ConfigurationReader.ReadStartupPreset(paths));

        Directory.CreateDirectory(paths.DeviceConfigurationFolder);
        File.WriteAllText(paths.StartupPresetFile, "{ \"Channels\": [ { \"ChannelId\": 2, \"Wavelength\": 1550 } ] }");
        var preset = ConfigurationReader.ReadStartupPreset(paths);

        var channel = Assert.Single(preset.Channels);
        Assert.Equal(2, channel.ChannelId);
        Assert.Equal(1550, channel.Wavelength);
        // The preset JSON gives no GDD, and it reads as NaN.
        Assert.True(double.IsNaN(channel.GDD));
    }

    /// <summary>
    /// Creates the channel's folder under ChannelsFolder and writes its General.json there, the
    /// file the reader needs to see a channel.
    /// </summary>
    static void WriteChannel(ConfigurationPaths paths, string folder, string general)
    {
        Directory.CreateDirectory(Path.Combine(paths.ChannelsFolder, folder));
        File.WriteAllText(Path.Combine(paths.ChannelsFolder, folder, "General.json"), general);
    }
}
