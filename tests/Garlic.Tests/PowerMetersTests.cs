/*
 * Starts a device server and installs a sensing configuration with one reference meter and a power
 * feedback bound to it. It then drives PowerMetersViewModel through showing the reading, setting
 * and enabling the power lock, and logging. Readings and lock changes arrive asynchronously from
 * the server, so each change is awaited with Device.WaitUntil before it is asserted. The shared
 * collection keeps these tests from running alongside the other tests that start device servers.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DataLogViewer;
using Garlic;
using Mint.OpticalSystem;
using Mint.Sensing;
using Mint.Services;
using Newtonsoft.Json;
using Xunit;

[Collection("Device servers")]
public class PowerMetersTests
{
    /// <summary>
    /// One reference meter that reads 100 mW at 1100 nm and 200 mW at 1600 nm, with a power lock.
    /// </summary>
    static SensingConfiguration Sensing()
    {
        // The points map 1100 nm to 100 and 1600 nm to 200 linearly. The 1350 nm set below lies
        // halfway between them, so the expected reading is 150 mW.
        var curve = new PowerMeterCalibrationCurve();
        curve.Points.Add(new CurvePoint(100, 1100, CurveFunction.Linear));
        curve.Points.Add(new CurvePoint(200, 1600, CurveFunction.Linear));
        var meter = new PowerMeterConfiguration { Index = 0, Name = "Output", Units = "mW", IsReferenceOnly = true };
        meter.CalibrationCurves.Add(curve);
        var sensing = new SensingConfiguration { Name = "Meters" };
        sensing.Meters.Add(meter);
        // PowerMeterIndex 0 ties feedback 3 to the meter, which is what HasAttachedPowerLock
        // reports below.
        sensing.PowerFeedbacks.Add(new PowerFeedbackConfiguration { Index = 3, PowerMeterIndex = 0 });
        return sensing;
    }

    [Fact]
    public async Task PowerMeter_ShowsTheReading_LocksAtTheCurrentPower_AndLogsIt()
    {
        using (var device = await Device.StartAsync())
        {
            var sensing = Sensing();
            // The configuration is added through a raw POST, and it must then be made active by
            // its GUID before the meter list reflects it.
            device.SendRaw("POST", MintServicesPaths.SensingConfiguration, "/AddNewConfiguration", JsonConvert.SerializeObject(sensing));
            device.Services.SensingConfigurationService.SetActiveConfiguration(sensing.GUID);
            Assert.True(device.Services.WavelengthControlService.SetWavelength(new WavelengthDataSingleInteraction(1350, Device.Interaction)).IsSuccess);

            // CreateDisabled builds a view model without services and with no meters.
            Assert.Empty(PowerMetersViewModel.CreateDisabled().Meters);
            using (var meters = new PowerMetersViewModel(device.Services, new InMemoryPreferences(), new RecordingDialogs()))
            {
                // Meters appear asynchronously. Also waiting for a valid reading keeps the 150 mW
                // check from running against an initial placeholder.
                Device.WaitUntil(() => meters.Meters.Count == 1 && meters.Meters[0].LastMeasured.IsValid, 10, "reading");
                var meter = meters.Meters.Single();
                Assert.Equal("Output", meter.Name);
                Assert.Equal(150, meter.LastMeasured.Value, 6);
                Assert.True(meter.HasAttachedPowerLock);
                Assert.False(meter.IsPowerLockEnabled);

                // Takes the current 150 mW reading as the setpoint. Waiting for HasValidSetpoint
                // lets the server confirm it before the comparison.
                meter.SetCurrentPowerAsPowerLockSetpoint();
                Device.WaitUntil(() => meter.LastPowerLockData?.HasValidSetpoint == true, 10, "setpoint");
                Assert.Equal(150, meter.PowerLockSetpoint, 6);
                meter.IsPowerLockEnabled = true;
                Device.WaitUntil(() => meter.IsPowerLockEnabled, 10, "lock on");
                // A setpoint change while locked also goes through the server, so it is awaited as
                // well.
                meter.PowerLockSetpoint = 120;
                Device.WaitUntil(() => meter.PowerLockSetpoint == 120, 10, "new setpoint");

                meter.IsLoggingEnabled = true;
                var file = meter.Logger.CurrentLogFileName;
                // The logger writes in the background, so the wait re-reads the whole file until
                // the first series holds a value.
                Device.WaitUntil(() => new DataReader().readWholeFile(file).Values[0].Count > 0, 10, "logged power");
                meter.IsLoggingEnabled = false;
                var logged = new DataReader().readWholeFile(file);
                // The log holds a power series labelled with the configured units and an
                // IsMeasuring series, every value being 150 and 1.
                Assert.Equal(new[] { "Power(mW)", "IsMeasuring" }, logged.Values.Select(d => d.SeriesName));
                Assert.All(logged.Values[0].YValues, d => Assert.Equal(150, d, 6));
                Assert.All(logged.Values[1].YValues, d => Assert.Equal(1, d));
                File.Delete(file);
            }
        }
    }
}
