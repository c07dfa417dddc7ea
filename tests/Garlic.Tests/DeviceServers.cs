/*
 * Builds a device for the tests: it writes a small settings folder for a new serial number,
 * launches the server process for that serial through SelfHostedServer, and connects a
 * ServicesProvider to it. It also offers JSON service channels, raw HTTP requests, and timeout
 * helpers. Dispose closes the services first and then kills the process if it is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garlic;
using Mint.Configuration;
using Mint.Laser;
using Mint.OpticalSystem;
using Mint.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UdpLocatorV2;
using Xunit;

/// <summary>
/// A self-hosted stand-in server with a small configuration, and a ServicesProvider connected
/// to it.
/// </summary>
sealed class Device : IDisposable
{
    public const string Model = "Orpheus-F";
    public const string Interaction = "SIG";

    public string SerialNumber { get; }
    public Process Process { get; private set; }
    public ServicesProvider Services { get; } = new ServicesProvider(new UserAccessLevel(), null);
    /// <summary>
    /// Each serial number gets its own settings folder under the server folder.
    /// </summary>
    public string SettingsFolder => Path.Combine(SelfHostedServer.SelfHostedServerFolder, SerialNumber, SelfHostedServer.SettingsFolderName);

    Device(string serialNumber)
    {
        SerialNumber = serialNumber;
    }

    /// <summary>
    /// "T" plus 6 hex characters of a new GUID, so every server gets a fresh folder.
    /// </summary>
    public static string NewSerialNumber() => "T" + Guid.NewGuid().ToString("N").Substring(0, 6);

    /// <summary>
    /// Launches the server from its folder through SelfHostedServer and connects to it; a server
    /// that does not let every caller in is only being connected to.
    /// </summary>
    public static async Task<Device> StartAsync(bool allowAllCallers = true)
    {
        var device = new Device(NewSerialNumber());
        // The settings are written before launch so that the server reads them when it starts.
        WriteSettings(device.SettingsFolder, device.SerialNumber);
        if (allowAllCallers)
            File.WriteAllText(Path.Combine(device.SettingsFolder, SelfHostedServer.AccessControlFileName), "{ \"AllowAll\": true }");
        // Launch must finish within 60 s or a TimeoutException is thrown.
        device.Process = await Within(SelfHostedServer.LaunchReadyServerAsync(device.SerialNumber, true), 60);
        // The connection is always started, but awaited and checked only when every caller is
        // allowed; otherwise the task is left running.
        var connecting = device.Services.ConnectBySerialNumberAsync(device.SerialNumber);
        if (allowAllCallers)
            Assert.True(await Within(connecting, 30));
        return device;
    }

    /// <summary>
    /// Two demo motors (100 steps a unit), a signal interaction of device 0 from 1100 to 1600 nm
    /// whose crystal (motor 1) goes from 10 to 20 units, a fake pump laser and one shutter.
    /// </summary>
    public static void WriteSettings(string settingsFolder, string serialNumber)
    {
        Directory.CreateDirectory(settingsFolder);
        Write(settingsFolder, ConfigurationFileNames.General, new GeneralConfiguration { SerialNumber = serialNumber, DeviceModel = Model });
        var hardware = new HardwareConfiguration();
        // The motor board's address is the serial number.
        hardware.MotorBoards.Add(new MotorBoardConfiguration { Index = 0, Address = serialNumber });
        foreach (var index in new[] { 1, 2 })
        {
            hardware.Motors.Add(new MotorConfiguration
            {
                Index = index, Title = "Motor " + index, HardwareType = MotorsHardwareType.Demo, Factor = 100,
                MaximalPosition = 100000, MaximalVelocity = 20000, MinimalVelocity = 1000, Acceleration = 20000
            });
        }
        Write(settingsFolder, ConfigurationFileNames.Motors, hardware);
        var optical = Optical("Calibration");
        // One configuration is stored in the array and also named active by its GUID.
        Write(settingsFolder, ConfigurationFileNames.Optical, new JObject
        {
            ["ActiveConfigurationGUID"] = optical.GUID,
            ["Configurations"] = new JArray(JToken.FromObject(optical))
        });
        Write(settingsFolder, ConfigurationFileNames.LaserControl, new LaserControlConfiguration { Type = LaserControllerType.Fake });
        var shutters = new ShutterControlConfiguration();
        shutters.Shutters.Add(new SinglePhysicalShutterConfiguration { Name = "Main", Index = 0 });
        Write(settingsFolder, ConfigurationFileNames.Shutter, shutters);
    }

    public static OpticalDevicesConfiguration Optical(string name)
    {
        var interaction = new Interaction { Type = Interaction, Description = "Signal" };
        interaction.InputPoints.Add(new CurvePoint(1100, 800, CurveFunction.Linear));
        interaction.InputPoints.Add(new CurvePoint(1600, 800, CurveFunction.Linear));
        var crystal = new MotorPositionCurve { MotorIndex = 1 };
        crystal.Points.Add(new CurvePoint(10, 1100, CurveFunction.Linear));
        // The curve is linear between its two points: 10 units at 1100 nm and 20 at 1600, so 1350
        // nm falls at 15 units.
        crystal.Points.Add(new CurvePoint(20, 1600, CurveFunction.Linear));
        interaction.MotorPositionCurves.Add(crystal);
        var device = new OpticalDevice { Index = 0, Title = "OPA" };
        device.Interactions.Add(interaction);
        var optical = new OpticalDevicesConfiguration { Name = name };
        optical.OpticalDevices.Add(device);
        return optical;
    }

    public static void Write(string settingsFolder, string fileName, object configuration)
    {
        // Overwrites the file with indented JSON.
        File.WriteAllText(Path.Combine(settingsFolder, fileName), JsonConvert.SerializeObject(configuration, Formatting.Indented));
    }

    public T Channel<T>(string service) where T : class
    {
        // The channel times out after 10 s.
        return Utils.RestClientUtils.CreateHttpJsonBinding<T>(TimeSpan.FromSeconds(10),
            new Uri(MintServicesPaths.ServiceAddress(Services.IpAddress, Services.MintServicesPort, SerialNumber, service)));
    }

    /// <summary>
    /// An operation over plain HTTP: one with a Stream body, which Mono's WCF client can't send,
    /// or a DELETE, whose body a server under Mono reads only as JSON or plain text while Mono's
    /// WCF client sends it as XML.
    /// </summary>
    public string SendRaw(string method, string service, string operation, string body, string contentType = "application/octet-stream")
    {
        // The operation is appended directly to the service address, so it must begin with "/".
        var request = (HttpWebRequest)WebRequest.Create(MintServicesPaths.ServiceAddress(Services.IpAddress, Services.MintServicesPort, SerialNumber, service) + operation);
        request.Method = method;
        request.Timeout = 10000;
        request.ContentType = contentType;
        // The body is UTF-8. It is written before GetResponse, which sends the request and throws
        // a WebException on an error status.
        var bytes = Encoding.UTF8.GetBytes(body);
        using (var stream = request.GetRequestStream())
        {
            stream.Write(bytes, 0, bytes.Length);
        }
        using (var response = request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream()))
        {
            return reader.ReadToEnd();
        }
    }

    public static async Task<T> Within<T>(Task<T> task, int seconds)
    {
        // The task is not cancelled on timeout; it keeps running after the exception.
        if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))) != task)
            throw new TimeoutException($"Not done within {seconds} s.");
        // Awaiting the finished task rethrows its exception if it failed.
        return await task;
    }

    public static void WaitUntil(Func<bool> condition, int seconds, string what)
    {
        var clock = Stopwatch.StartNew();
        // Checks before each 100 ms sleep, so a condition that already holds returns at once.
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(seconds))
                throw new TimeoutException($"{what} not within {seconds} s.");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        // The services are closed before the process is killed.
        Services.Dispose();
        if (Process != null && !Process.HasExited)
            Process.Kill();
    }
}
