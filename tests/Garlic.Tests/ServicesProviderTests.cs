/*
 * Tests ServicesProvider against device servers started with Device.StartAsync, one per test and
 * disposed when it ends. Each test reaches a service through the provider, changes the device, and
 * polls with Device.WaitUntil until the server reports the result, because most changes complete
 * asynchronously. The services covered are general information, motors, wavelength, laser,
 * shutters, authentication, configurations, presets and saved positions. The last two tests cover
 * connecting to a serial number that no server has and losing a server that stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BasicLaserInterface;
using Garlic;
using Mint.Abstractions;
using Mint.Configuration;
using Mint.OpticalSystem;
using Mint.Services;
using Newtonsoft.Json;
using Xunit;

[Collection("Device servers")]
public class ServicesProviderTests
{
    [Fact]
    public async Task LaunchedFromItsFolder_IsFoundBySerialNumberAndConnected()
    {
        using (var device = await Device.StartAsync())
        {
            var services = device.Services;
            Assert.True(services.IsConnected);
            Assert.Equal(device.SerialNumber, services.SerialNumber);
            Assert.Equal(Device.Model, services.DeviceModel);
            Assert.Equal("127.0.0.1", services.IpAddress);
            // LocateDevices must report this server under its serial number on the same REST port
            // the provider connected to.
            Assert.Contains(services.LocateDevices(), d => d.SerialNumber == device.SerialNumber && d.RestPort == services.MintServicesPort);
            // The started server also appears among the ready self-hosted servers.
            Assert.Contains(device.SerialNumber, SelfHostedServer.GetReadyServersSerialNumbers());
        }
    }

    [Fact]
    public async Task GeneralInformationFailuresAndMessages_AFailureIsDetected()
    {
        using (var device = await Device.StartAsync())
        {
            var general = device.Services.GeneralInformationService;
            var information = general.GetGeneralInformation();
            Assert.Equal(device.SerialNumber, information.SerialNumber);
            Assert.Equal(Device.Model, information.DeviceModel);
            Assert.Empty(general.GetFailures());
            Assert.NotNull(general.GetMessages());
            // No failure exists yet; the fake failure below must make HasHardwareFailure true.
            Assert.False(device.Services.HasHardwareFailure);

            // The list is locked in both the callback and the poll, because notifications may
            // arrive on another thread.
            var detected = new List<GeneralFailure>();
            // The subscription is disposed after the wait, so Assert.Single checks that exactly
            // one failure arrived by then.
            using (device.Services.DeviceFailureDetected.Subscribe(d => { lock (detected) detected.Add(d); }))
            {
                general.FakeFailure("Motor 1 lost its steps");
                Device.WaitUntil(() => { lock (detected) return detected.Count > 0; }, 10, "DeviceFailureDetected");
            }
            Assert.Equal("Motor 1 lost its steps", Assert.Single(detected).Description);
            Assert.True(device.Services.HasHardwareFailure);
        }
    }

    [Fact]
    public async Task Motor_MovesToItsTarget_HomesAndStops()
    {
        using (var device = await Device.StartAsync())
        {
            var motors = device.Services.MotorsService;
            motors.SetTargetPosition(1, 3000);
            Device.WaitUntil(() => !motors.GetMotorIsMoving(1), 20, "arrival");
            // Positions here are raw ActualPosition values, unlike the unit-based positions
            // checked in the wavelength tests.
            Assert.Equal(3000, motors.GetAllProperties().Motors.Single(d => d.Index == 1).ActualPosition);

            motors.StartMotorHoming(1);
            Device.WaitUntil(() => !motors.GetMotorIsHoming(1), 30, "homing");
            // Homing leaves motor 1 at position 0.
            Assert.Equal(0, motors.GetAllProperties().Motors.Single(d => d.Index == 1).ActualPosition);

            // A far target leaves time to see the motor start. Stopping must leave it strictly
            // between the homed 0 and the 90000 target.
            motors.SetTargetPosition(1, 90000);
            Device.WaitUntil(() => motors.GetMotorIsMoving(1), 5, "start");
            motors.StopMotor(1);
            Device.WaitUntil(() => !motors.GetMotorIsMoving(1), 5, "stop");
            Assert.InRange(motors.GetAllProperties().Motors.Single(d => d.Index == 1).ActualPosition, 1, 89999);
        }
    }

    [Fact]
    public async Task Wavelength_SetMovesTheMotorsWhereMintCalculates_OutOfRangeIsRefused()
    {
        using (var device = await Device.StartAsync())
        {
            var control = device.Services.WavelengthControlService;
            var wanted = new WavelengthDataSingleInteraction(1350, Device.Interaction);
            Assert.True(control.CheckIfCanSetOutput(wanted).IsSuccess);

            // The expected motor 1 position is computed locally from
            // Device.Optical("Calibration"), with empty separation devices and no named positions,
            // and then compared with where the server moves the motor.
            var expected = GrandTopasLogic.CalculateEverything(Device.Optical("Calibration"), new SeparationDevicesConfiguration(),
                new Dictionary<int, List<NamedMotorPosition>>(), Device.Interaction, 1350, true, false).MotorPositions[1].Position;
            Assert.True(control.SetWavelength(wanted).IsSuccess);
            var motors = device.Services.MotorsService;
            Device.WaitUntil(() => !motors.GetMotorIsMoving(1), 20, "arrival");
            // Compared in units, to two decimal places.
            Assert.Equal(expected, motors.GetAllProperties().Motors.Single(d => d.Index == 1).ActualPositionInUnits, 2);

            // 3000 nm is refused by both the check, which also gives a non-blank reason, and by
            // SetWavelength itself.
            var refused = control.CheckIfCanSetOutput(new WavelengthDataSingleInteraction(3000, Device.Interaction));
            Assert.False(refused.IsSuccess);
            Assert.False(string.IsNullOrWhiteSpace(refused.Message));
            Assert.False(control.SetWavelength(new WavelengthDataSingleInteraction(3000, Device.Interaction)).IsSuccess);
        }
    }

    [Fact]
    public async Task Laser_PresetStandbyOutputDividerAndAttenuator()
    {
        using (var device = await Device.StartAsync())
        {
            var laser = device.Services.LaserService;
            // Runs the last preset; the status must become operational and report that preset as
            // selected.
            var preset = laser.GetPresets().Last();
            laser.ExecutePreset(preset.PresetIndex);
            Device.WaitUntil(() => laser.GetStatus().ActualStatus == LaserStatus.Operational, 20, "operational");
            Assert.Equal(preset.PresetIndex, laser.GetStatus().SelectedPresetIndex);

            laser.EnableOutput();
            Device.WaitUntil(() => laser.GetStatus().IsOutputEnabled, 10, "output on");
            laser.DisableOutput();
            Device.WaitUntil(() => !laser.GetStatus().IsOutputEnabled, 10, "output off");

            laser.SetPulsePickerDivider(4);
            laser.SetAttenuatorPercentage(35);
            // Both settings are polled in one condition, so the wait ends only once both have been
            // applied.
            Device.WaitUntil(() => laser.GetStatus().PulsePickerDivider == 4 && laser.GetStatus().AttenuatorPercentage == 35, 10, "divider and attenuator");

            laser.GoToStandby();
            Device.WaitUntil(() => laser.GetStatus().ActualStatus == LaserStatus.Standby, 20, "standby");
        }
    }

    [Fact]
    public async Task ShutterOpensAndCloses()
    {
        using (var device = await Device.StartAsync())
        {
            var shutters = device.Services.ShutterInterlockService;
            shutters.SetOpenCloseShutter(true);
            // The open state is asserted without waiting, so the shutter calls are expected to
            // take effect before they return.
            Assert.True(shutters.GetIsShutterOpen());
            shutters.SetOpenCloseIndexedShutter(new IndexedShutterMinimalState { Index = 0, IsShutterOpen = false });
            Assert.False(shutters.GetState().Shutters.Single(d => d.Index == 0).IsShutterOpen);
        }
    }

    [Fact]
    public async Task InterlockPressesGrantAccess_ThenTheProviderConnects()
    {
        // With allowAllCallers false, the provider can find the server but is not given access
        // yet.
        using (var device = await Device.StartAsync(allowAllCallers: false))
        {
            var services = device.Services;
            // AuthenticationService becomes available once the server is found, before any access
            // is granted.
            Device.WaitUntil(() => services.AuthenticationService != null, 20, "server found");
            var authentication = services.AuthenticationService;
            Assert.False(authentication.GetCallerHasAccess());
            Assert.False(services.IsConnected);

            authentication.StartAuthenticationByInterlock();
            var interlock = device.Channel<IFakeHardwareService>(MintServicesPaths.FakeHardware);
            // Each poll opens and closes the fake interlock, repeating until the server reports
            // that the caller has access.
            Device.WaitUntil(() =>
            {
                interlock.SetFakeInterlockOpenClose(true);
                interlock.SetFakeInterlockOpenClose(false);
                return authentication.GetAuthenticationStatus().CallerHasAccess;
            }, 20, "access");
            // Once access is granted, ConnectAsync must complete within 20 seconds.
            Assert.True(await Device.Within(services.ConnectAsync(), 20));
            Assert.True(services.IsConnected);
        }
    }

    [Fact]
    public async Task Configurations_PresetsAndSavedPositions()
    {
        using (var device = await Device.StartAsync())
        {
            var optical = device.Services.OpticalConfigurationService;
            // The server starts with one optical configuration, which is kept so it can be deleted
            // below.
            var active = Assert.Single(optical.AvailableConfigurationsSimple());

            // The Stream bodies of AddNewConfiguration and OverwriteActiveConfiguration and the
            // DELETE bodies go over plain HTTP here (see Device.SendRaw).
            var added = Device.Optical("Added");
            device.SendRaw("POST", MintServicesPaths.OpticalConfiguration, "/AddNewConfiguration", JsonConvert.SerializeObject(added));
            Assert.Equal(2, optical.AvailableConfigurationsSimple().Count);
            optical.SetActiveConfiguration(added.GUID);
            Assert.Equal(added.GUID, optical.GetActiveConfigurationGUID());
            added.Name = "Overwritten";
            device.SendRaw("PUT", MintServicesPaths.OpticalConfiguration, "/OverwriteActiveConfiguration", JsonConvert.SerializeObject(added));
            Assert.Contains(optical.AvailableConfigurationsSimple(), d => d.Name == "Overwritten");
            // Deleting the originally active configuration returns "true" as the body, leaving
            // only the added one.
            Assert.Equal("true", device.SendRaw("DELETE", MintServicesPaths.OpticalConfiguration, "/Configuration", JsonConvert.SerializeObject(active.GUID), "application/json"));
            Assert.Single(optical.AvailableConfigurationsSimple());

            Assert.True(device.Services.ServerSupportsPresets);
            var presets = device.Services.PresetsService;
            Assert.True(device.Services.WavelengthControlService.SetWavelength(new WavelengthDataSingleInteraction(1300, Device.Interaction)).IsSuccess);
            // The wavelength is set first so the saved preset records a known state; it is then
            // deleted by GUID over raw HTTP.
            presets.SaveCurrent("Current");
            var preset = Assert.Single(presets.GetAll(), d => d.Name == "Current");
            device.SendRaw("DELETE", MintServicesPaths.Presets, "/Preset", JsonConvert.SerializeObject(preset.GUID), "application/json");
            Assert.DoesNotContain(presets.GetAll(), d => d.Name == "Current");

            var positions = device.Services.SavedMotorPositionsService;
            var motors = device.Services.MotorsService;
            // Saves the current positions, moves motor 2 away to 2500, then restores the save and
            // waits for motor 2 to return to its saved position.
            positions.AddCurrentPositionAsSaved(new SmallSavedMotorPosition { Name = "Start", Folder = "" });
            var saved = Assert.Single(positions.GetAllSavedPostions(), d => d.Name == "Start");
            motors.SetTargetPosition(2, 2500);
            Device.WaitUntil(() => !motors.GetMotorIsMoving(2), 20, "moved away");
            positions.MoveMotorsToPosition(saved.GUID);
            Device.WaitUntil(() => motors.GetAllProperties().Motors.Single(d => d.Index == 2).ActualPosition == saved.MotorPositions[2], 20, "moved back");
            device.SendRaw("DELETE", MintServicesPaths.SavedMotorPositions, "/SavedPosition", JsonConvert.SerializeObject(saved.GUID), "application/json");
            Assert.DoesNotContain(positions.GetAllSavedPostions(), d => d.Name == "Start");
        }
    }

    [Fact]
    public async Task NoServerForTheSerialNumber_NeverConnects()
    {
        using (var services = new ServicesProvider(new UserAccessLevel(), null))
        {
            // No server has this fresh serial number, so the connection keeps waiting: after three
            // seconds the task has still not finished.
            var connecting = services.ConnectBySerialNumberAsync(Device.NewSerialNumber());
            Assert.NotSame(connecting, await Task.WhenAny(connecting, Task.Delay(3000)));
            Assert.False(services.IsConnected);
            Assert.Null(services.GeneralInformationService);

            // Disposing the provider ends the pending connection, which then completes with false
            // within five seconds.
            services.Dispose();
            Assert.False(await Device.Within(connecting, 5));
        }
    }

    [Fact]
    public async Task ServerThatStops_IsNoLongerConnected()
    {
        using (var device = await Device.StartAsync())
        {
            // Once the server process is killed, the provider must report the disconnection, and
            // calls through its services then throw.
            device.Process.Kill();
            Device.WaitUntil(() => !device.Services.IsConnected, 10, "disconnection");
            Assert.ThrowsAny<Exception>(() => device.Services.GeneralInformationService.GetGeneralInformation());
        }
    }
}
