/*
 * Provides the shared test fixtures. Device writes a settings folder for a random serial number,
 * launches the self-hosted server for it, and connects a ServicesProvider. Tests then use its
 * Services, build motor clients with Motor and update them with Refresh, send Stream-bodied
 * operations with SendRaw, and poll with WaitUntil. Dispose disposes the services and kills the
 * server process if it is still running. InMemoryPreferences and RecordingDialogs supply the
 * preferences and user dialogs that view models need.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Garlic;
using Mint;
using Mint.Configuration;
using Mint.Laser;
using Mint.OpticalSystem;
using Mint.Sensing;
using Mint.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UdpLocatorV2;
using Xunit;

/// <summary>
/// A self-hosted stand-in server with a small LightComposer device, and a ServicesProvider
/// connected to it.
/// </summary>
sealed class Device : IDisposable
{
    public const string Model = "LightComposer";
    /// <summary>
    /// The signal interaction type; the compressor interactions append it to their GDDMIN-, GDDMAX-
    /// and GDDOFFSET prefixes.
    /// </summary>
    public const string Interaction = "SIG";
    public const int AttenuatorMotor = 2;
    public const int CompressorDevice = 1;
    public const int CompressorMotor = 3;
    public const int GddDummyMotor = 4;

    public string SerialNumber { get; }
    public Process Process { get; private set; }
    /// <summary>
    /// Created with the device, connected in StartAsync and disposed in Dispose.
    /// </summary>
    public ServicesProvider Services { get; } = new ServicesProvider(new UserAccessLevel(), null);
    /// <summary>
    /// The settings folder is the serial number's subfolder of the self-hosted server folder, which
    /// WriteSettings fills before launch.
    /// </summary>
    public string SettingsFolder => Path.Combine(SelfHostedServer.SelfHostedServerFolder, SerialNumber, SelfHostedServer.SettingsFolderName);

    Device(string serialNumber)
    {
        SerialNumber = serialNumber;
    }

    /// <summary>
    /// Launches the server from its folder through SelfHostedServer and connects to it.
    /// </summary>
    public static async Task<Device> StartAsync()
    {
        // Six hex characters of a new GUID form the serial number, so every start gets its own
        // settings folder.
        var device = new Device("LC" + Guid.NewGuid().ToString("N").Substring(0, 6));
        WriteSettings(device.SettingsFolder, device.SerialNumber);
        // The access-control file lets every caller in.
        File.WriteAllText(Path.Combine(device.SettingsFolder, SelfHostedServer.AccessControlFileName), "{ \"AllowAll\": true }");
        // Launching may take up to 60 s and connecting up to 30 s; past that, Within throws
        // TimeoutException.
        device.Process = await Within(SelfHostedServer.LaunchReadyServerAsync(device.SerialNumber, true), 60);
        Assert.True(await Within(device.Services.ConnectBySerialNumberAsync(device.SerialNumber), 30));
        return device;
    }

    /// <summary>
    /// Motor 1 tunes the signal from 1100 to 1600 nm (10 to 20 units); motor 2 is the channel's
    /// attenuator, 0 to 1000 units, whose super units are the transmission in percent (units / 10).
    /// Device 1 is the compressor: its GDD goes from -5000 (motor 3 at 10) to 5000 fs² (motor 3 at
    /// 30) at 1100 nm and from -3000 to 7000 fs² at 1600 nm, with one offset "A" of 0 fs²; motor 4
    /// is its GDD dummy, whose units are fs². A fake pump laser and one shutter.
    /// </summary>
    public static void WriteSettings(string settingsFolder, string serialNumber)
    {
        Directory.CreateDirectory(settingsFolder);
        Write(settingsFolder, ConfigurationFileNames.General, new GeneralConfiguration { SerialNumber = serialNumber, DeviceModel = Model });
        var hardware = new HardwareConfiguration();
        // The only motor board is addressed by the serial number.
        hardware.MotorBoards.Add(new MotorBoardConfiguration { Index = 0, Address = serialNumber });
        // Motor 1 tunes the signal, and the other three are the attenuator, the compressor and the
        // GDD dummy.
        foreach (var index in new[] { 1, AttenuatorMotor, CompressorMotor, GddDummyMotor })
        {
            var motor = new MotorConfiguration
            {
                Index = index, Title = "Motor " + index, HardwareType = MotorsHardwareType.Demo, Factor = 100,
                MaximalPosition = 100000, MaximalVelocity = 20000, MinimalVelocity = 1000, Acceleration = 20000
            };
            if (index == AttenuatorMotor)
            {
                // The x/10 expression makes 400 units read as 40 %.
                motor.SuperUnitsCalculator.Expression = "x/10";
                motor.SuperUnitsCalculator.UnitName = "%";
            }
            if (index == GddDummyMotor)
            {
                motor.Title = "GDD Dummy";
                // Motor 4 differs from the others in its factor, affix and maximal position.
                motor.Factor = 1;
                motor.Affix = -10000;
                motor.MaximalPosition = 20000;
            }
            hardware.Motors.Add(motor);
        }
        Write(settingsFolder, ConfigurationFileNames.Motors, hardware);
        var interaction = new Interaction { Type = Interaction, Description = "Signal" };
        interaction.InputPoints.Add(new CurvePoint(1100, 800, CurveFunction.Linear));
        interaction.InputPoints.Add(new CurvePoint(1600, 800, CurveFunction.Linear));
        var crystal = new MotorPositionCurve { MotorIndex = 1 };
        // Motor 1 moves linearly from 10 at 1100 nm to 20 at 1600 nm, so 1350 nm puts it at 15.
        crystal.Points.Add(new CurvePoint(10, 1100, CurveFunction.Linear));
        crystal.Points.Add(new CurvePoint(20, 1600, CurveFunction.Linear));
        interaction.MotorPositionCurves.Add(crystal);
        var opa = new OpticalDevice { Index = 0, Title = "OPA" };
        opa.Interactions.Add(interaction);
        var compressor = new OpticalDevice { Index = CompressorDevice, Title = "Compressor" };
        // GDD minimum sets the compressor motor to 10, maximum to 30, and offset A has no
        // compressor motor curve.
        compressor.Interactions.Add(Dispersion("GDDMIN-" + Interaction, (-5000, -3000), 10));
        compressor.Interactions.Add(Dispersion("GDDMAX-" + Interaction, (5000, 7000), 30));
        compressor.Interactions.Add(Dispersion("GDDOFFSET A-" + Interaction, (0, 0), null));
        var optical = new OpticalDevicesConfiguration { Name = "Calibration" };
        optical.OpticalDevices.Add(opa);
        optical.OpticalDevices.Add(compressor);
        // The optical file holds a list of configurations plus the GUID of the active one, here
        // the single configuration built above.
        Write(settingsFolder, ConfigurationFileNames.Optical, new JObject
        {
            ["ActiveConfigurationGUID"] = optical.GUID,
            ["Configurations"] = new JArray(JToken.FromObject(optical))
        });
        Write(settingsFolder, ConfigurationFileNames.LaserControl, new LaserControlConfiguration { Type = LaserControllerType.Fake });
        var shutters = new ShutterControlConfiguration();
        // One shutter, named Main at index 0, which the shutter tests poll by that index.
        shutters.Shutters.Add(new SinglePhysicalShutterConfiguration { Name = "Main", Index = 0 });
        Write(settingsFolder, ConfigurationFileNames.Shutter, shutters);
    }

    /// <summary>
    /// A compressor interaction over the signal's 1100 to 1600 nm: its GDD dummy curve gives the
    /// GDD at both ends, and the compressor motor, when given, stands at one position.
    /// </summary>
    static Interaction Dispersion(string type, (double At1100, double At1600) gdd, double? compressorPosition)
    {
        // Each compressor interaction is marked for indirect use only, and its input points map
        // the signal wavelength onto itself.
        var interaction = new Interaction { Type = type, IsForIndirectUseOnly = true };
        interaction.InputPoints.Add(new CurvePoint(1100, 1100, CurveFunction.Linear));
        interaction.InputPoints.Add(new CurvePoint(1600, 1600, CurveFunction.Linear));
        var dummy = new MotorPositionCurve { MotorIndex = GddDummyMotor, MotorTitle = "GDD Dummy" };
        // For GDDMIN the dummy goes from -5000 at 1100 nm to -3000 at 1600 nm, so 1350 nm gives
        // -4000.
        dummy.Points.Add(new CurvePoint(gdd.At1100, 1100, CurveFunction.Linear));
        dummy.Points.Add(new CurvePoint(gdd.At1600, 1600, CurveFunction.Linear));
        interaction.MotorPositionCurves.Add(dummy);
        if (compressorPosition.HasValue)
        {
            var motor = new MotorPositionCurve { MotorIndex = CompressorMotor };
            // Both points hold the same position, so the compressor motor stays there at every
            // wavelength.
            motor.Points.Add(new CurvePoint(compressorPosition.Value, 1100, CurveFunction.Linear));
            motor.Points.Add(new CurvePoint(compressorPosition.Value, 1600, CurveFunction.Linear));
            interaction.MotorPositionCurves.Add(motor);
        }
        return interaction;
    }

    /// <summary>
    /// Makes the "Output" power meter active: 100 mW at 1100 nm to 200 mW at 1600 nm.
    /// </summary>
    public void AddOutputPowerMeter()
    {
        var curve = new PowerMeterCalibrationCurve();
        curve.Points.Add(new CurvePoint(100, 1100, CurveFunction.Linear));
        curve.Points.Add(new CurvePoint(200, 1600, CurveFunction.Linear));
        var meter = new PowerMeterConfiguration { Index = 0, Name = "Output", Units = "mW", IsReferenceOnly = true };
        meter.CalibrationCurves.Add(curve);
        var sensing = new SensingConfiguration { Name = "Meters" };
        sensing.Meters.Add(meter);
        // The configuration is posted raw because AddNewConfiguration takes a Stream body. Only
        // after that can it be made active by its GUID.
        SendRaw("POST", MintServicesPaths.SensingConfiguration, "/AddNewConfiguration", JsonConvert.SerializeObject(sensing));
        Services.SensingConfigurationService.SetActiveConfiguration(sensing.GUID);
    }

    /// <summary>
    /// The device's motor as Garlic's motor list makes it. The list copies the server's state with
    /// UpdateFromRepresentationalState(MotorData), whose named positions need WPF's dispatcher, so
    /// the scale and super units are copied one by one here and the position by Refresh.
    /// </summary>
    public MotorClient Motor(int index)
    {
        // Single throws unless exactly one motor on the server has this index.
        var data = Services.MotorsService.GetAllProperties().Motors.Single(d => d.Index == index);
        var motor = new MotorClient(index, Services.MotorsService, () => SerialNumber, () => Model);
        motor.MaximalPosition = data.MaximalPosition;
        motor.Factor = data.Factor;
        // The scale and super-units settings are copied first, then Refresh brings in the current
        // positions.
        motor.SuperUnitsCalculator.TransferParameters(data.SuperUnitsCalculator);
        Refresh(motor);
        return motor;
    }

    /// <summary>
    /// Copies only the fields that change often, leaving out the named positions of the full
    /// update; call it after each move to see the new position.
    /// </summary>
    public void Refresh(MotorClient motor)
    {
        var data = Services.MotorsService.GetAllProperties().Motors.Single(d => d.Index == motor.Index);
        motor.UpdateFromRepresentationalState(new MotorDataThatChangesOften
        {
            Index = data.Index,
            TargetPosition = data.TargetPosition,
            TargetPositionInUnits = data.TargetPositionInUnits,
            TargetPositionInSuperUnits = data.TargetPositionInSuperUnits,
            ActualPosition = data.ActualPosition,
            ActualPositionInUnits = data.ActualPositionInUnits
        });
    }

    public static void Write(string settingsFolder, string fileName, object configuration)
    {
        // Overwrites the file each time and writes indented JSON.
        File.WriteAllText(Path.Combine(settingsFolder, fileName), JsonConvert.SerializeObject(configuration, Formatting.Indented));
    }

    /// <summary>
    /// An operation with a Stream body over plain HTTP, which Mono's WCF client can't send.
    /// </summary>
    public string SendRaw(string method, string service, string operation, string body, string contentType = "application/octet-stream")
    {
        // The address is built from the services' IP and port, the serial number and the service
        // path, with the operation appended.
        var request = (HttpWebRequest)WebRequest.Create(MintServicesPaths.ServiceAddress(Services.IpAddress, Services.MintServicesPort, SerialNumber, service) + operation);
        request.Method = method;
        request.Timeout = 10000;
        request.ContentType = contentType;
        var bytes = System.Text.Encoding.UTF8.GetBytes(body);
        // The UTF-8 body is written before the response is requested, and the response body is
        // returned as text.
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
        // The task races a delay; if the delay wins, TimeoutException is thrown while the task
        // keeps running. Otherwise awaiting the task returns its result or rethrows its exception.
        if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))) != task)
            throw new TimeoutException($"Not done within {seconds} s.");
        return await task;
    }

    public static void WaitUntil(Func<bool> condition, int seconds, string what)
    {
        var clock = Stopwatch.StartNew();
        // The condition is checked before any wait, so one that is already true returns at once.
        // Otherwise it is polled every 100 ms on the calling thread.
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(seconds))
                throw new TimeoutException($"{what} not within {seconds} s.");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        Services.Dispose();
        // A server process that has already exited is left alone.
        if (Process != null && !Process.HasExited)
            Process.Kill();
    }
}

/// <summary>
/// Preferences kept in memory, as the per-device preferences file would keep them.
/// </summary>
class InMemoryPreferences : IDeviceUserPreferencesProvider
{
    public event PropertyChangedEventHandler PropertyChanged;

    public OutputControlPreferences Output { get; private set; } = new OutputControlPreferences();
    public Dictionary<int, MotorUserPreferences> Motors { get; } = new Dictionary<int, MotorUserPreferences>();

    public MotorUserPreferences GetMotorPreferences(int motorIndex)
    {
        // An unknown index gets a new preferences object carrying that index, but it is not
        // stored; only SaveMotorPreferences stores.
        return Motors.TryGetValue(motorIndex, out var preferences) ? preferences : new MotorUserPreferences { MotorIndex = motorIndex };
    }

    public void SaveMotorPreferences(MotorUserPreferences motorUserPreferences)
    {
        // Saving replaces any earlier entry for the same motor index.
        Motors[motorUserPreferences.MotorIndex] = motorUserPreferences;
    }

    public OutputControlPreferences GetOutputControlPreferences() => Output;

    /// <summary>
    /// The output preferences are replaced as a whole, and the next Get returns this object.
    /// </summary>
    public void SaveOutputControlPreferences(OutputControlPreferences preferences) => Output = preferences;

    public WavelengthUnits WavelengthUnits { get; set; }

    public string DeviceColor { get; set; }

    public void Dispose()
    {
    }
}

/// <summary>
/// Answers every dialog at once and keeps what was shown.
/// </summary>
class RecordingDialogs : IShowDialogExtended
{
    /// <summary>
    /// Every dialog shown adds one entry, in the order shown.
    /// </summary>
    public List<string> Shown { get; } = new List<string>();

    public Task<bool> AskForConfirmationAsync(string title, string message = "")
    {
        Shown.Add(title + ": " + message);
        // Every confirmation is answered yes.
        return Task.FromResult(true);
    }

    public Task ShowInformationAsync(string title, string message = "")
    {
        Shown.Add(title + ": " + message);
        return Task.CompletedTask;
    }

    public Task ShowErrorAsync(string message)
    {
        Shown.Add(message);
        return Task.CompletedTask;
    }

    public Task<string> GetUserInputAsync(string title, string message = "", string defaultText = "")
    {
        Shown.Add(title);
        // User input always returns the default text unchanged.
        return Task.FromResult(defaultText);
    }

    public void ShowErrorOnlyOnceDismissOnNext(string message, string guid)
    {
        // The guid is ignored, so a message is recorded each time it is shown.
        Shown.Add(message);
    }
}
