/*
 * Tests SelfHostedServer, which keeps each local device server in a folder named by its serial
 * number under SelfHostedServerFolder. Each folder holds a Settings folder and a server program
 * matching a master copy. A folder prefixed with an underscore is not counted by
 * GetReadyServersSerialNumbers, and CleanupMarkedServers resolves such marks. The tests launch a
 * demo server and a server from a prepared folder, then connect to each through ServicesProvider.
 * They also check that a broken zipped configuration is refused before any folder is made, while a
 * broken file in a server folder is reported as a hardware failure after launch. Each test removes
 * the folders, zips or processes it made.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Garlic;
using Mint.Configuration;
using Mint.Services;
using Newtonsoft.Json;
using Xunit;

[Collection("Device servers")]
public class SelfHostedServerTests
{
    /// <summary>
    /// A configuration zip as a server gives it: the Configuration folder's content.
    /// </summary>
    static string ZipConfiguration(string serialNumber)
    {
        // The random eight-character suffix keeps this temporary folder apart from others made by
        // concurrent or earlier runs.
        var folder = Path.Combine(Path.GetTempPath(), "GarlicZip-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Device.WriteSettings(Path.Combine(folder, "Settings"), serialNumber);
        // The zip is placed beside the folder rather than inside it, so the folder can be zipped
        // and then deleted, leaving only the archive.
        var zip = folder + "_Configuration.zip";
        ZipFile.CreateFromDirectory(folder, zip);
        Directory.Delete(folder, true);
        return zip;
    }

    static string ServerFolder(string name) => Path.Combine(SelfHostedServer.SelfHostedServerFolder, name);

    [Fact]
    public async Task DemoServer_LaunchedFromItsShippedConfiguration_SetsAWavelength()
    {
        var zip = Path.Combine(SelfHostedServer.DemoConfigurationsFolder, "OrpheusF_Configuration.zip");
        // The shipped zip is not recognised by IsConfigurationZipDemo; the demo server is instead
        // made through LaunchDemoServer.
        Assert.False(SelfHostedServer.IsConfigurationZipDemo(zip));

        var selfHost = new SelfHostedServer();
        // Device.Within bounds the launch to 60 seconds, so a hanging launch fails the test
        // instead of blocking it.
        await Device.Within(selfHost.LaunchDemoServer(SelfHostedServer.DemoConfigurationsAvailable.OrpheusF), 60);
        // Single also fails if a demo server left over from an earlier run carries the same
        // prefix.
        var serialNumber = Assert.Single(SelfHostedServer.GetReadyServersSerialNumbers(), d => d.StartsWith("OrpheusF-Demo-"));
        try
        {
            var settings = Path.Combine(ServerFolder(serialNumber), SelfHostedServer.SettingsFolderName);
            Assert.Equal(serialNumber, JsonConvert.DeserializeObject<GeneralConfiguration>(File.ReadAllText(Path.Combine(settings, ConfigurationFileNames.General))).SerialNumber);
            // The test checks that every motor in the demo server's hardware settings has the Demo
            // hardware type.
            Assert.All(JsonConvert.DeserializeObject<HardwareConfiguration>(File.ReadAllText(Path.Combine(settings, ConfigurationFileNames.Motors))).Motors,
                d => Assert.Equal(MotorsHardwareType.Demo, d.HardwareType));
            // A freshly made server's program matches the master copy, so no update is needed.
            Assert.False(SelfHostedServer.CheckIfSelfHostExeNeedsUpdating(serialNumber));

            using (var services = new ServicesProvider(new UserAccessLevel(), null))
            {
                Assert.True(await Device.Within(services.ConnectBySerialNumberAsync(serialNumber), 30));
                Assert.True(services.WavelengthControlService.SetWavelength(new WavelengthDataSingleInteraction(800, "SIG")).IsSuccess);
                Device.WaitUntil(() => !services.MotorsService.GetMotorIsMoving(1), 20, "arrival");
                // For this configuration, 800 nm on SIG puts motor 1 at 27 units, compared to two
                // decimal places.
                Assert.Equal(27, services.MotorsService.GetAllProperties().Motors.Single(d => d.Index == 1).ActualPositionInUnits, 2);
            }
        }
        finally
        {
            // Deleting in finally removes the demo server even when an assertion above fails.
            await selfHost.DeleteServerAsync(serialNumber, false);
        }
    }

    [Fact]
    public async Task FolderThatCantBeRenamed_IsMarkedAndChangedByTheCleanup()
    {
        var serialNumber = Device.NewSerialNumber();
        // Both the marked and the plain folder exist, so marking the server cannot rename its
        // folder to the underscore name.
        Directory.CreateDirectory(ServerFolder("_" + serialNumber));
        Directory.CreateDirectory(ServerFolder(serialNumber));

        var selfHost = new SelfHostedServer();
        // The test expects the failed rename to surface as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            selfHost.ChangeValidationServerAsync(serialNumber, true, SelfHostedServer.SelfHostOperation.MarkRevalidatedByUser));
        // With only the underscore folder left, the serial number is no longer listed as ready.
        Directory.Delete(ServerFolder(serialNumber));
        Assert.DoesNotContain(serialNumber, SelfHostedServer.GetReadyServersSerialNumbers());

        // The mark was made with MarkRevalidatedByUser. Cleanup therefore turns the marked folder
        // back into the plain serial-number folder rather than removing the server.
        SelfHostedServer.CleanupMarkedServers();
        Assert.False(Directory.Exists(ServerFolder("_" + serialNumber)));
        Assert.Contains(serialNumber, SelfHostedServer.GetReadyServersSerialNumbers());
        Directory.Delete(ServerFolder(serialNumber), true);
    }

    [Fact]
    public void ServerProgramDifferentFromTheMasterCopy_NeedsUpdating()
    {
        var serialNumber = Device.NewSerialNumber();
        Directory.CreateDirectory(ServerFolder(serialNumber));
        // A folder with no server program needs updating, and so does one whose program file
        // differs from the master copy.
        Assert.True(SelfHostedServer.CheckIfSelfHostExeNeedsUpdating(serialNumber));
        File.WriteAllText(Path.Combine(ServerFolder(serialNumber), SelfHostedServer.ServerExecutableName), "older");
        Assert.True(SelfHostedServer.CheckIfSelfHostExeNeedsUpdating(serialNumber));
        Directory.Delete(ServerFolder(serialNumber), true);
    }

    [Fact]
    public void MalformedZippedConfiguration_IsRefusedBeforeAnyServerIsMade()
    {
        var zip = ZipConfiguration(Device.NewSerialNumber());
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
        {
            // Replaces the general settings entry with JSON that stops after the property name,
            // leaving the rest of the zip intact.
            archive.GetEntry("Settings/" + ConfigurationFileNames.General).Delete();
            using (var writer = new StreamWriter(archive.CreateEntry("Settings/" + ConfigurationFileNames.General).Open()))
            {
                writer.Write("{ \"SerialNumber\": ");
            }
        }
        // The ready list is recorded first, to show that the refused launch left no new server
        // behind.
        var before = SelfHostedServer.GetReadyServersSerialNumbers();

        // Record.Exception captures the throw, and IsAssignableFrom accepts any subtype of
        // JsonException.
        var refused = Record.Exception(() => { new SelfHostedServer().LaunchFromConfigurationZipWithOptions(zip, new SelfHostedServer.LaunchConfigurationFromZipOptions()); });
        Assert.IsAssignableFrom<JsonException>(refused);
        Assert.Equal(before, SelfHostedServer.GetReadyServersSerialNumbers());
        File.Delete(zip);
    }

    [Fact]
    public async Task ServerWithAMalformedConfigurationFile_ConnectsWithAHardwareFailure()
    {
        var serialNumber = Device.NewSerialNumber();
        var settings = Path.Combine(ServerFolder(serialNumber), SelfHostedServer.SettingsFolderName);
        Device.WriteSettings(settings, serialNumber);
        // The motors file stops mid-array while the other settings stay valid, and the access
        // control file lets any caller connect.
        File.WriteAllText(Path.Combine(settings, ConfigurationFileNames.Motors), "{ \"Motors\": [ ");
        File.WriteAllText(Path.Combine(settings, SelfHostedServer.AccessControlFileName), "{ \"AllowAll\": true }");

        // The returned process is killed in finally, since nothing else stops a server launched
        // this way.
        var process = await Device.Within(SelfHostedServer.LaunchReadyServerAsync(serialNumber, true), 60);
        try
        {
            using (var services = new ServicesProvider(new UserAccessLevel(), null))
            {
                Assert.True(await Device.Within(services.ConnectBySerialNumberAsync(serialNumber), 30));
                // The server still starts and accepts the connection, reporting a hardware failure
                // whose description names the motors file.
                Assert.True(services.HasHardwareFailure);
                Assert.Contains(services.GeneralInformationService.GetFailures(), d => d.Description.Contains(ConfigurationFileNames.Motors));
            }
        }
        finally
        {
            process.Kill();
        }
    }
}
