/*
 * Starts a device server in its own process with four demo mirror motors, and gives tests a
 * LeanLocator wired to it without running the locator's constructor. Device.StartAsync writes the
 * settings files, launches the server and connects to it, then hands the ServicesProvider to
 * DeviceMotors. DeviceMotors polls the motors service every 100 ms on a background task and keeps
 * one MotorClient per motor index in its Motors collection. StartAsync then waits until motors 1
 * to 4 are available, sends them all to 50 units and waits for them to stop there. Dispose stops
 * the polling, marks the clients unavailable, closes the services and kills the process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Garlic;
using Mint;
using Mint.Abstractions;
using Mint.Configuration;
using Mint.Laser;
using Mint.OpticalSystem;
using Mint.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UdpLocatorV2;
using Utils;
using Xunit;

/// <summary>
/// A device's motors as Garlic's motors view model lists them, each a Mint MotorClient on the
/// device's motors service, read from the device again 100 ms after each read. Garlic's own view
/// model updates them through WPF's dispatcher, which Mono has not.
/// </summary>
class DeviceMotors : IAllMotorsViewModel
{
    /// <summary>
    /// Wraps one MotorClient for the view-model interface. Focus is never available, and disposing
    /// an entry marks its motor unavailable.
    /// </summary>
    class MotorEntry : IMotorClientViewModel
    {
        public MotorEntry(MotorClient motor)
        {
            this.Motor = motor;
        }

        public MotorClient Motor { get; }
        public double StepSize { get; set; } = 1;
        public bool CanSetFocus => false;
        public bool IsControlFocused => false;
        public bool HasConfigurationErrors => false;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Only raises a change notification for IsControlFocused, which always stays false.
        /// </summary>
        public void SetFocusOnControl()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsControlFocused)));
        }

        public void Dispose()
        {
            Motor.SetUnAvailable();
        }
    }

    readonly ServicesProvider services;
    /// <summary>
    /// Ends the polling loop started in the constructor. Only Dispose cancels it.
    /// </summary>
    readonly CancellationTokenSource stop = new CancellationTokenSource();

    public DeviceMotors(ServicesProvider services)
    {
        this.services = services;
        // Nothing awaits this task, so the motors may not be listed yet when the constructor
        // returns. StartAsync waits for them instead.
        Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                Update();
                await Task.Delay(100);
            }
        });
    }

    public string SerialNumber => services.SerialNumber;
    public string DeviceModel => services.DeviceModel;
    public FullyObservableCollection<IMotorClientViewModel> Motors { get; } = new FullyObservableCollection<IMotorClientViewModel>();
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Keyed by motor index. Update adds a new entry only when no entry has that index, so the keys
    /// don't clash.
    /// </summary>
    public Dictionary<int, List<NamedMotorPosition>> GetNamedPositions()
    {
        return Motors.ToList().ToDictionary(d => d.Motor.Index, d => d.Motor.NamedPositions.ToList());
    }

    /// <summary>
    /// One call reads every motor's properties. If that call fails, this round is skipped and the
    /// next poll, 100 ms later, tries again.
    /// </summary>
    void Update()
    {
        List<MotorData> motors;
        try
        {
            motors = services.MotorsService.GetAllProperties().Motors;
        }
        catch (Exception)
        {
            return;
        }
        // Dispose takes the same lock, so entries are not disposed while a round is adding or
        // updating them.
        lock (Motors)
        {
            foreach (var data in motors)
            {
                // An existing client is reused for its index. A new index gets a new MotorClient,
                // which is set up once from the full data before it is added.
                var motor = Motors.FirstOrDefault(d => d.Motor.Index == data.Index)?.Motor;
                if (motor == null)
                {
                    motor = new MotorClient(data.Index, services.MotorsService, () => services.SerialNumber, () => services.DeviceModel);
                    try
                    {
                        // Its scalar values first, then its lists, whose forbidden ranges go
                        // through WPF's dispatcher: the motors here have none.
                        motor.UpdateFromRepresentationalState(data);
                    }
                    catch (FileNotFoundException)
                    {
                    }
                    Motors.Add(new MotorEntry(motor));
                }
                // Every round, for new and existing clients alike, copies only the fast-changing
                // fields: targets, actual positions, limit switches and homing.
                motor.UpdateFromRepresentationalState(new MotorDataThatChangesOften
                {
                    Index = data.Index, TargetPosition = data.TargetPosition, TargetPositionInUnits = data.TargetPositionInUnits,
                    TargetPositionInSuperUnits = data.TargetPositionInSuperUnits, ActualPosition = data.ActualPosition,
                    ActualPositionInUnits = data.ActualPositionInUnits, IsLeftSwitchPressed = data.IsLeftSwitchPressed,
                    IsRightSwitchPressed = data.IsRightSwitchPressed, IsHoming = data.IsHoming
                });
            }
        }
        // Raised after every successful read, outside the lock, even when nothing changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Motors)));
    }

    /// <summary>
    /// Cancels the polling first, then disposes each entry under the lock, which marks every
    /// MotorClient unavailable.
    /// </summary>
    public void Dispose()
    {
        stop.Cancel();
        lock (Motors)
        {
            foreach (var motor in Motors)
                motor.Dispose();
        }
    }
}

/// <summary>
/// A self-hosted stand-in device with the four mirror motors of a stabilizer (indexes 1 to 4, 100
/// steps a unit, from 0 to 100 units, starting at 50), and a LeanLocator connected to it. The
/// locator holds what a stabilizer uses of it, its services and its motors: the program's
/// constructor also builds view models that need WPF, which Mono has not.
/// </summary>
sealed class Device : IDisposable
{
    public const string Model = "Orpheus-F";
    public const string Interaction = "SIG";
    public const int FirstMirrorMotor = 1;
    /// <summary>
    /// In motor units. With a factor of 100 in WriteSettings, 50 units is 5000 steps, the middle of
    /// the 0 to 10000 step range.
    /// </summary>
    public const double StartPosition = 50;

    public string SerialNumber { get; }
    public Process Process { get; private set; }
    public LeanLocator Topas { get; private set; }
    /// <summary>
    /// Created with the device and disposed in Dispose.
    /// </summary>
    public ServicesProvider Services { get; } = new ServicesProvider(new UserAccessLevel(), null);
    DeviceMotors motors;
    /// <summary>
    /// Placed under the self-hosted server folder and the serial number, so each random serial gets
    /// its own settings.
    /// </summary>
    public string SettingsFolder => Path.Combine(SelfHostedServer.SelfHostedServerFolder, SerialNumber, SelfHostedServer.SettingsFolderName);

    Device(string serialNumber)
    {
        SerialNumber = serialNumber;
    }

    /// <summary>
    /// Launches the server from its folder through SelfHostedServer, connects a LeanLocator to it
    /// and waits for its mirror motors; optical is the device's optical configuration (the one of
    /// Optical() when null).
    /// </summary>
    public static async Task<Device> StartAsync(OpticalDevicesConfiguration optical = null)
    {
        // The serial is T followed by six hex digits of a new GUID, so each device gets its own
        // settings folder.
        var device = new Device("T" + Guid.NewGuid().ToString("N").Substring(0, 6));
        WriteSettings(device.SettingsFolder, device.SerialNumber, optical ?? Optical("Calibration"));
        // Must come after WriteSettings, which creates the folder.
        File.WriteAllText(Path.Combine(device.SettingsFolder, SelfHostedServer.AccessControlFileName), "{ \"AllowAll\": true }");
        // Within throws a TimeoutException if the server is not ready within 60 s.
        device.Process = await Within(SelfHostedServer.LaunchReadyServerAsync(device.SerialNumber, true), 60);
        Assert.True(await Within(device.Services.ConnectBySerialNumberAsync(device.SerialNumber), 30));
        device.motors = new DeviceMotors(device.Services);
        // Creates the LeanLocator without running its constructor. Only ServicesProvider and
        // AllMotorsViewModel are then set by reflection, so every other member keeps its default.
        device.Topas = (LeanLocator)FormatterServices.GetUninitializedObject(typeof(LeanLocator));
        typeof(LeanLocator).GetProperty(nameof(LeanLocator.ServicesProvider)).SetValue(device.Topas, device.Services);
        typeof(LeanLocator).GetProperty(nameof(LeanLocator.AllMotorsViewModel)).SetValue(device.Topas, device.motors);
        // Polling adds motors over time, so this waits until indexes 1 to 4 are all listed and
        // available.
        WaitUntil(() => Enumerable.Range(FirstMirrorMotor, 4).All(i => device.Topas.AllMotorsViewModel.Motors.Any(d => d.Motor.Index == i && d.Motor.IsAvailable)),
            30, "the mirror motors");
        // Every listed motor is sent to the start. The next wait needs each one stopped within
        // 0.01 units of it.
        foreach (var motor in device.Topas.AllMotorsViewModel.Motors)
        {
            motor.Motor.TargetPositionInUnits = StartPosition;
        }
        WaitUntil(() => device.Topas.AllMotorsViewModel.Motors.All(d => !d.Motor.IsMoving && Math.Abs(d.Motor.ActualPositionInUnits - StartPosition) < 0.01),
            30, "the mirror motors at their start");
        return device;
    }

    /// <summary>
    /// Writes the four settings files the server reads. The general file holds the serial and
    /// model. The motors file holds one board at index 0, addressed by the serial, and four demo
    /// motors. The optical file holds the given configuration, and the laser-control file a fake
    /// controller.
    /// </summary>
    public static void WriteSettings(string settingsFolder, string serialNumber, OpticalDevicesConfiguration optical)
    {
        Directory.CreateDirectory(settingsFolder);
        Write(settingsFolder, ConfigurationFileNames.General, new GeneralConfiguration { SerialNumber = serialNumber, DeviceModel = Model });
        var hardware = new HardwareConfiguration();
        hardware.MotorBoards.Add(new MotorBoardConfiguration { Index = 0, Address = serialNumber });
        foreach (var index in Enumerable.Range(FirstMirrorMotor, 4))
        {
            hardware.Motors.Add(new MotorConfiguration
            {
                Index = index, Title = "Mirror motor " + index, HardwareType = MotorsHardwareType.Demo, Factor = 100,
                MaximalPosition = 10000, MaximalVelocity = 20000, MinimalVelocity = 1000, Acceleration = 20000
            });
        }
        Write(settingsFolder, ConfigurationFileNames.Motors, hardware);
        // The given configuration is the only entry, and its GUID is the active one.
        Write(settingsFolder, ConfigurationFileNames.Optical, new JObject
        {
            ["ActiveConfigurationGUID"] = optical.GUID,
            ["Configurations"] = new JArray(JToken.FromObject(optical))
        });
        Write(settingsFolder, ConfigurationFileNames.LaserControl, new LaserControlConfiguration { Type = LaserControllerType.Fake });
    }

    /// <summary>
    /// One device with a signal interaction from 1100 to 1600 nm.
    /// </summary>
    public static OpticalDevicesConfiguration Optical(string name)
    {
        var interaction = new Interaction { Type = Interaction, Description = "Signal" };
        interaction.InputPoints.Add(new CurvePoint(1100, 800, CurveFunction.Linear));
        interaction.InputPoints.Add(new CurvePoint(1600, 800, CurveFunction.Linear));
        var device = new OpticalDevice { Index = 0, Title = "OPA" };
        device.Interactions.Add(interaction);
        var optical = new OpticalDevicesConfiguration { Name = name };
        optical.OpticalDevices.Add(device);
        return optical;
    }

    public static void Write(string settingsFolder, string fileName, object configuration)
    {
        File.WriteAllText(Path.Combine(settingsFolder, fileName), JsonConvert.SerializeObject(configuration, Formatting.Indented));
    }

    /// <summary>
    /// Races the task against a delay. When the delay wins it throws and leaves the task running.
    /// Otherwise, awaiting the task again returns its result or rethrows its exception.
    /// </summary>
    public static async Task<T> Within<T>(Task<T> task, int seconds)
    {
        if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))) != task)
            throw new TimeoutException($"Not done within {seconds} s.");
        return await task;
    }

    /// <summary>
    /// Blocks the calling thread and checks the condition every 50 ms. It throws a TimeoutException
    /// once more than the given seconds have passed. A condition that is already true returns at
    /// once.
    /// </summary>
    public static void WaitUntil(Func<bool> condition, int seconds, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(seconds))
                throw new TimeoutException($"No {what} within {seconds} s.");
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// The motors are disposed first, so polling stops before the services close. The kill is
    /// guarded because the process can exit between the check and the call, and a kill then throws
    /// InvalidOperationException.
    /// </summary>
    public void Dispose()
    {
        motors?.Dispose();
        Services.Dispose();
        try
        {
            if (Process != null && !Process.HasExited)
            {
                Process.Kill();
                Process.WaitForExit(10000);
            }
        }
        catch (InvalidOperationException)
        {
        }
        Process?.Dispose();
    }
}
