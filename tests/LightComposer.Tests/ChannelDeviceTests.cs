/*
 * Exercises a channel's attenuator and the archive logger on the device server without WPF. The
 * attenuator control maps transmission percent onto motor 2's super units, which are units / 10.
 * Setting the view model's target moves the motor, and the actual transmission follows only after
 * Refresh copies the server's motor state into the client. Without a motor, both transmissions are
 * NaN. The archive test creates SylosLogger by reflection with the shutters and meters view models
 * and fixed wavelength and GDD getters. It then reads the last value from each per-quantity file
 * in today's folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garlic;
using LightComposer.Attenuator;
using LightComposer.Device;
using Mint.Services;
using Serilog;
using Utils;
using Xunit;

/// <summary>
/// The parts of a channel and of the device supervision that run without WPF, on the device
/// stand-in.
/// </summary>
[Collection("Device servers")]
public class ChannelDeviceTests
{
    [Fact]
    public async Task TargetAttenuation_MovesTheAttenuatorMotor_AndTheActualTransmissionFollows()
    {
        using (var device = await Device.StartAsync())
        {
            var motor = device.Motor(Device.AttenuatorMotor);
            // The control gets its motor through this delegate, which here always returns the
            // client built from the server's motor 2.
            var control = new AttenuatorControlViaMotorSuperUnits(() => motor, null, new LoggerConfiguration().CreateLogger());
            using (var attenuator = new AttenuatorViewModel(control, false))
            {
                // Motor 2's super units run from 0 to 100 % over its 0 to 1000 units, and these
                // limits follow from that.
                Assert.Equal(0, control.MinTransmissionPercent, 6);
                Assert.Equal(100, control.MaxTransmissionPercent, 6);

                attenuator.TargetTransmission = 40;
                Device.WaitUntil(() =>
                {
                    // The client's position changes only when Refresh copies it from the server,
                    // so every poll refreshes before it reads.
                    device.Refresh(motor);
                    return Math.Abs(attenuator.ActualTransmission - 40) < 1e-6;
                }, 20, "attenuator at 40 %");
                // 40 % through the x/10 super-units expression is 40 × 10 = 400 units.
                Assert.Equal(400, motor.ActualPositionInUnits, 6);
                Assert.Equal(40, attenuator.TargetTransmission, 6);

                // 150 % lies above the 100 % maximum, so it is not taken and the target stays at
                // 40.
                attenuator.TargetTransmission = 150;
                Assert.Equal(40, attenuator.TargetTransmission, 6);
            }
        }
    }

    [Fact]
    public void AttenuatorWithoutItsMotor_HasNoTransmission_AndSetsNothing()
    {
        var control = new AttenuatorControlViaMotorSuperUnits(() => null, null, new LoggerConfiguration().CreateLogger());
        using (var attenuator = new AttenuatorViewModel(control, false))
        {
            attenuator.TargetTransmission = 50;
            // With no motor, the target stays NaN even after a value was set.
            Assert.True(double.IsNaN(attenuator.TargetTransmission));
            Assert.True(double.IsNaN(attenuator.ActualTransmission));
        }
    }

    [Fact]
    public async Task Archive_GetsPowerWavelengthGddAndShuttersEverySecond()
    {
        // A GUID-named folder under the temp path gives each run its own archive root; it is
        // deleted at the end.
        var root = Path.Combine(Path.GetTempPath(), "lc-archive-" + Guid.NewGuid().ToString("N"));
        using (var device = await Device.StartAsync())
        {
            device.AddOutputPowerMeter();
            Assert.True(device.Services.WavelengthControlService.SetWavelength(new WavelengthDataSingleInteraction(1350, Device.Interaction)).IsSuccess);
            using (var shutters = new ShuttersViewModel(device.Services))
            using (var meters = new PowerMetersViewModel(device.Services, new InMemoryPreferences(), new RecordingDialogs()))
            {
                // Waits until the single configured meter has a valid reading, so the logger's
                // first lines carry a real power value.
                Device.WaitUntil(() => meters.Meters.Count == 1 && meters.Meters[0].LastMeasured.IsValid, 10, "meter");
                // ShuttersViewModel fills its list through WPF's dispatcher; its poll is done here
                // as it does it.
                CollectionSyncHelpers.UpdateCollection(shutters.Shutters, device.Services.ShutterInterlockService.GetState().Shutters,
                    d => new SecondaryShutterViewModel(d.Index, open => { }), (a, b) => a.Index == b.Index, null, (a, b) => a.UpdateState(b));

                // SylosLogger is looked up by name in the assembly that holds DeviceViewModel. It
                // is created with the archive root, the shutters and meters, and wavelength and
                // GDD getters fixed at 1350 and -2000.
                var sylosLogger = typeof(DeviceViewModel).Assembly.GetType("LightComposer.Logging.SylosLogger");
                var logger = (IDisposable)Activator.CreateInstance(sylosLogger, root, shutters, meters, (Func<double>)(() => 1350), (Func<double>)(() => -2000));
                var shutter = "Shutter-" + shutters.Shutters.Single().GetState().Name;
                // Archive files land under root/Main/yyyy-MM/dd for today, one text file per
                // quantity.
                var day = Path.Combine(root, "Main", DateTime.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture), DateTime.Now.ToString("dd", CultureInfo.InvariantCulture));
                try
                {
                    // The shutter's file appearing is taken as the sign that a first set of lines
                    // was written; the logger is disposed even if the wait times out.
                    Device.WaitUntil(() => File.Exists(Path.Combine(day, shutter + ".txt")), 10, "first archive lines");
                }
                finally
                {
                    logger.Dispose();
                }

                // Each archive line is comma-separated, and its last field holds the value.
                string Last(string name) => File.ReadAllLines(Path.Combine(day, name + ".txt")).Last().Split(',').Last();
                Assert.Equal("1350", Last("Wavelength"));
                Assert.Equal("-2000", Last("GDD"));
                // The meter's linear curve runs from 100 mW at 1100 nm to 200 mW at 1600 nm, so
                // 1350 nm gives 100 + (250 / 500) × 100 = 150.
                Assert.Equal(150, double.Parse(Last("Output power"), CultureInfo.InvariantCulture), 6);
                Assert.Equal("1", Last("Output power IsValid"));
                // The shutter's delegate does nothing and it is never opened here, so its column
                // reads 0.
                Assert.Equal("0", Last(shutter));
            }
        }
        Directory.Delete(root, true);
    }
}
