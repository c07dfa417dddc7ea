using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using LightComposer.Configuration;
using LightComposer.Device;
using LightComposer.Device.Helpers.ExternalProcesses;
using LightComposer.GlobalHelpers;
using LightComposer.Setters.OutputSetter;
using Serilog;
using Xunit;

/// <summary>
/// The REST hosts as DeviceServices starts them, on 127.0.0.1 at a free port. Under Mono only the
/// v0 help page can be asked: the other hosts carry the remote-control address filter, which needs
/// the caller's address and WebFaultException&lt;T&gt;, and their operations need the device's
/// channels (WPF view models).
/// </summary>
public class RestServicesTests
{
    static int FreeTcpPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// DeviceViewModel's constructor needs WPF's Application; the hosts take the view model and
    /// the help page reads only its configuration.
    /// </summary>
    static DeviceViewModel DeviceWithConfigurationOnly(DeviceConfiguration configuration)
    {
        var deviceViewModel = (DeviceViewModel)FormatterServices.GetUninitializedObject(typeof(DeviceViewModel));
        typeof(DeviceViewModel).GetField("<DeviceConfiguration>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(deviceViewModel, configuration);
        return deviceViewModel;
    }

    [Fact]
    public void RestHosts_StartUnderTheSerialNumber_AndTheV0HelpPagePointsAtEachServicesHelp()
    {
        var port = FreeTcpPort();
        var info = new DeviceConfigurationInfo("LC300", true);
        var configuration = new DeviceConfiguration(info, new ConfigurationPaths(info),
            new ExtendedOPAConfiguration { RestServicesPort = port }, new WavelengthSetterConfiguration());
        var remoteControl = new RemoteControl { MainConfiguration = configuration.MainConfiguration };

        var hosts = MiscHelpers.CreateWebServiceHosts(DeviceWithConfigurationOnly(configuration), new LoggerConfiguration().CreateLogger(),
            remoteControl, port, "LC300");
        try
        {
            Assert.True(remoteControl.IsRestServerStarted);
            Assert.Equal(new[] { "/LC300/v1/Main", "/LC300/v1", "/LC300/v0/Main", "/LC300/v0/Beam", "/LC300/v0/PumpLaser", "/LC300/v0/Help" },
                hosts.Select(d => d.BaseAddresses.Single().AbsolutePath.TrimEnd('/')));

            var request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{port}/LC300/v0/Help/API");
            request.Timeout = 10000;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Assert.Equal("text/html", response.ContentType);
                var page = reader.ReadToEnd();
                Assert.Contains($"http://127.0.0.1:{port}/LC300/v0/Main/Help", page);
                Assert.Contains($"http://127.0.0.1:{port}/LC300/v0/Beam/Help", page);
                Assert.Contains($"http://127.0.0.1:{port}/LC300/v0/PumpLaser/Help", page);
                Assert.Contains("PUT Main/WavelengthAndGDD", page);
                Assert.DoesNotContain("###", page);
            }
        }
        finally
        {
            foreach (var host in hosts)
            {
                host?.Abort();
            }
        }
    }
}
