/*
 * Runs the dual-mirror stabilizer view model against a server from Device. Motors 1 to 4 form its
 * two stages, and the position provider is a dummy by default. Channel gives it a fixed 1300 nm
 * wavelength and an open shutter. OpticalConfigurationInMemory lets a test write offset curves
 * into the optical configuration before the device starts. The tests cover a single optimization
 * with offsets, stopping a running optimization, the trigger-delay sweep, a settings round trip
 * through JSON, and moves to given positions. The Device servers collection keeps these tests from
 * running in parallel with one another.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BeamPositioning.Models;
using QuadrantsBeamPositioning.Beam;
using QuadrantsBeamPositioning.Beam.Models;
using QuadrantsBeamPositioning.Calibration;
using Serilog;
using Xunit;

/// <summary>
/// A LightComposer channel as the stabilizer sees it: its wavelength and an open shutter.
/// </summary>
class Channel : IBeamViewModelInjection
{
    /// <summary>
    /// The default of 1300 is the wavelength at which the first test writes its offsets.
    /// </summary>
    public double Wavelength { get; set; } = 1300;

    public double GetCurrentTargetWavelength() => Wavelength;

    public bool GetIsShutterOpen() => true;
}

/// <summary>
/// The device's optical configuration in memory, for writing an offset curve into it before the
/// device starts.
/// </summary>
class OpticalConfigurationInMemory : IOffsetCalibrationCalculatorInputs
{
    public Mint.OpticalSystem.OpticalDevicesConfiguration Configuration { get; set; }

    public Mint.OpticalSystem.OpticalDevicesConfiguration GetOpticalConfiguration() => Configuration;

    /// <summary>
    /// OffsetCalibrationCalculator writes back through this, replacing the configuration held here.
    /// </summary>
    public void SetOpticalConfiguration(Mint.OpticalSystem.OpticalDevicesConfiguration conf) => Configuration = conf;
}

[Collection("Device servers")]
public class DualBeamViewModelTests
{
    /// <summary>
    /// A logger with no sinks, so the view model's log output is dropped.
    /// </summary>
    static readonly ILogger Logger = new LoggerConfiguration().CreateLogger();

    /// <summary>
    /// Motors appear only through the device's 100 ms polling, so this waits up to 30 s for the
    /// stabilizer to report them available.
    /// </summary>
    static DualBeamViewModel CreateStabilizer(Device device, PositionProvider type = PositionProvider.Dummy)
    {
        var configuration = new BeamInitConfiguration { Type = type, FirstMotorIndex = Device.FirstMirrorMotor, Title = "Output", Sensor1 = "123456", Sensor2 = "123456" };
        var stabilizer = DualBeamViewModel.CreateDualBeamViewModel(configuration, device.Topas, "", 1000, 1, new Channel(), Logger);
        Device.WaitUntil(() => stabilizer.AreMotorsAvailable, 30, "the stabilizer's motors");
        return stabilizer;
    }

    [Fact]
    public async Task OptimizeOnce_CentersBothStagesThenAppliesTheOffsetsAndLeavesTheFeedbackOff()
    {
        var optical = Device.Optical("Calibration");
        var offsets = new OpticalConfigurationInMemory { Configuration = optical };
        // At 1300 nm on the curve named Default, stage 1 gets 0.5 and 0.25 and stage 2 gets 0.75
        // and 1.0. The expected array below checks the same values.
        new OffsetCalibrationCalculator(offsets).SetOffset(1, 1300, "Default", Tuple.Create(0.5, 0.25));
        new OffsetCalibrationCalculator(offsets).SetOffset(2, 1300, "Default", Tuple.Create(0.75, 1.0));

        // The device starts with the configuration the calculator wrote, so the offsets are
        // already on the server.
        using (var device = await Device.StartAsync(offsets.Configuration))
        using (var stabilizer = CreateStabilizer(device))
        {
            stabilizer.IsOffsetCalibrationEnabled = true;
            stabilizer.SelectedOffsetCurveName = "Default";

            // Runs for at most 20 s. The wait below allows 40 s for it to end.
            stabilizer.StartOptimizeOnceCustomDuration(TimeSpan.FromSeconds(20));
            Assert.True(stabilizer.IsSingleOptimizationRunning);
            Device.WaitUntil(() => !stabilizer.IsSingleOptimizationRunning, 40, "the optimization's end");

            // These snaps hold the centered positions that the offsets are measured from.
            var centered = stabilizer.LastOptimizationSnapsBeforeOffsets;
            Assert.True(centered.IsSuccessfullOptimization);
            Assert.Equal(1300, centered.Wavelength);
            Assert.All(centered.Snaps, d => Assert.True(Math.Abs(d.BeamPosition.X) <= 0.05 && Math.Abs(d.BeamPosition.Y) <= 0.05));
            Assert.All(stabilizer.Stages, d => Assert.False(d.IsFeedbackEnabled));

            var expected = new[] { Tuple.Create(0.5, 0.25), Tuple.Create(0.75, 1.0) };
            for (int i = 0; i < 2; i++)
            {
                var stage = stabilizer.Stages[i];
                // The motors take positions in steps of 0.01 units.
                Assert.InRange(stage.XAxisPositioner.Motor.GetTargetPosition() - centered.Snaps[i].MotorXTargetPosition, expected[i].Item1 - 0.02, expected[i].Item1 + 0.02);
                Assert.InRange(stage.YAxisPositioner.Motor.GetTargetPosition() - centered.Snaps[i].MotorYTargetPosition, expected[i].Item2 - 0.02, expected[i].Item2 + 0.02);
            }

            // The first mirror moved by hand from there gives its new offset at this wavelength.
            var first = stabilizer.Stages[0].XAxisPositioner.Motor;
            // Moving X by 0.2 from its 0.5 offset should store about 0.7, while Y keeps 0.25. Both
            // ranges allow 0.02 either way.
            var moved = first.GetTargetPosition() + 0.2;
            stabilizer.MoveSelectedStageHorizontal("0.2");
            // Both the actual and the target position must be within 0.011 of the new position,
            // just over one 0.01 step.
            Device.WaitUntil(() => Math.Abs(first.GetActualPosition() - moved) < 0.011 && Math.Abs(first.GetTargetPosition() - moved) < 0.011, 20, "the first mirror moved");
            stabilizer.SetOffsetPositionsFromCurrentPosition();
            var offset = new OffsetCalibrationCalculator(stabilizer).GetOffset(1, 1300, "Default");
            Assert.InRange(offset.Item1, 0.68, 0.72);
            Assert.InRange(offset.Item2, 0.23, 0.27);

            // After the clear, stage 2's offset reads back as zero at 1300 nm.
            stabilizer.ClearOffsetPositionForCurrentWavelength();
            Assert.Equal(Tuple.Create(0.0, 0.0), new OffsetCalibrationCalculator(stabilizer).GetOffset(2, 1300, "Default"));
        }
    }

    [Fact]
    public async Task StopOptimizations_EndsARunningOptimization()
    {
        using (var device = await Device.StartAsync())
        using (var stabilizer = CreateStabilizer(device))
        {
            // The signal never comes back, so the optimization would wait for it until its end.
            stabilizer.Stages.ForEach(d => d.Settings.Safety.MinPowerRequired = 100);
            stabilizer.MaxSecondsToWaitForSignal = 60;

            stabilizer.StartOptimizeOnceCustomDuration(TimeSpan.FromSeconds(60));
            // Gives the optimization half a second to start before checking that it runs.
            await Task.Delay(500);
            Assert.True(stabilizer.IsSingleOptimizationRunning);

            stabilizer.StopOptimizations();
            Device.WaitUntil(() => !stabilizer.IsSingleOptimizationRunning, 10, "the optimization's end");
            // With no power above the threshold of 100, the beam is not reported within the outer
            // bounds, and every stage is under the threshold.
            Assert.False(stabilizer.IsBeamWithinOuterBounds);
            Assert.True(stabilizer.AllStagesPowerUnderThreshold);
        }
    }

    [Fact]
    public async Task OptimizeTriggerDelay_StoppedKeepsTheDelayItStartedWith()
    {
        using (var device = await Device.StartAsync())
        using (var stabilizer = CreateStabilizer(device))
        {
            // The sweep must restore this 2.5 when it is stopped.
            stabilizer.ExternalTriggerDelay = 2.5;

            stabilizer.OptimizeTriggerDelayCommand.Execute(null);
            Assert.True(stabilizer.IsTriggerDelayOptimizationRunning);
            // While the sweep runs, a single optimization can't be started.
            Assert.False(stabilizer.StartOptimizeOnceCommand.CanExecute(null));
            // Waits until the sweep has changed stage 1's provider delay, which shows that it has
            // begun.
            Device.WaitUntil(() => stabilizer.Stages[0].BeamPositionProvider.ExternalTriggerDelay != 2.5, 10, "the sweep");

            stabilizer.StopOptimizeTriggerDelayCommand.Execute(null);
            Device.WaitUntil(() => !stabilizer.IsTriggerDelayOptimizationRunning, 10, "the sweep's end");
            // The view model and every stage's provider are both back at 2.5.
            Assert.Equal(2.5, stabilizer.ExternalTriggerDelay);
            Assert.All(stabilizer.Stages, d => Assert.Equal(2.5, d.BeamPositionProvider.ExternalTriggerDelay));
        }
    }

    [Fact]
    public async Task Settings_SurviveTheSettingsFileAndDefaultPositionIsWhereTheMotorsAre()
    {
        using (var device = await Device.StartAsync())
        using (var stabilizer = CreateStabilizer(device))
        {
            // A new stabilizer has no default position. Marking one takes the motors' current
            // positions, all 50 after StartAsync.
            Assert.False(stabilizer.HasDefaultPosition);
            stabilizer.MarkCurrentPositionAsDefault();
            Assert.True(stabilizer.HasDefaultPosition);
            Assert.Equal(Device.StartPosition, stabilizer.DefaultPosition.X1, 3);
            Assert.Equal(Device.StartPosition, stabilizer.DefaultPosition.Y2, 3);
            Assert.True(stabilizer.DefaultPosition.HasSecondMirror);

            stabilizer.MaxOptimizitionDuration = 12;
            stabilizer.MultiStepStrategy = MultiStepStabilizationStrategy.Mixed;
            stabilizer.ExternalTriggerDelay = 3.5;
            stabilizer.Stages[1].Settings.InnerMaxOkError = 0.01;
            // Serialized before the changes below, so ApplySettings has to bring back every value.
            var file = Newtonsoft.Json.JsonConvert.SerializeObject(stabilizer.GetSettings());

            stabilizer.ClearDefaultPosition();
            stabilizer.MaxOptimizitionDuration = 60;
            stabilizer.MultiStepStrategy = MultiStepStabilizationStrategy.OneByOne;
            stabilizer.ExternalTriggerDelay = 0.1;
            stabilizer.Stages[1].Settings.InnerMaxOkError = 0.02;

            stabilizer.ApplySettings(Newtonsoft.Json.JsonConvert.DeserializeObject<StabilizationSystemSettings>(file));
            Assert.True(stabilizer.HasDefaultPosition);
            Assert.Equal(Device.StartPosition, stabilizer.DefaultPosition.X2, 3);
            Assert.Equal(12, stabilizer.MaxOptimizitionDuration);
            Assert.Equal(MultiStepStabilizationStrategy.Mixed, stabilizer.MultiStepStrategy);
            Assert.Equal(3.5, stabilizer.ExternalTriggerDelay);
            Assert.All(stabilizer.Stages, d => Assert.Equal(3.5, d.BeamPositionProvider.ExternalTriggerDelay));
            Assert.Equal(0.01, stabilizer.Stages[1].Settings.InnerMaxOkError);
            // ApplySettings refuses an object that is not a settings object.
            Assert.Throws<ArgumentException>(() => stabilizer.ApplySettings(new object()));
        }
    }

    [Fact]
    public async Task MoveToPositions_MovesBothMirrorsAndRefusesPositionsOutOfRange()
    {
        using (var device = await Device.StartAsync())
        using (var stabilizer = CreateStabilizer(device))
        {
            // Y2 at 500 is beyond the motors' 100 units, so X1, Y1 and X2 move while Y2 stays at
            // 50.
            stabilizer.MoveToPositions(new DoubleXYPositions { X1 = 40, Y1 = 41, X2 = 42, Y2 = 500, HasSecondMirror = true });
            Device.WaitUntil(() => IsAt(stabilizer.GetActualStabilizerPositions(), 40, 41, 42, Device.StartPosition), 20, "the mirrors at their positions");

            // Without HasSecondMirror only the first mirror moves, and the second keeps 42 and 50.
            stabilizer.MoveToPositions(new DoubleXYPositions { X1 = 45, Y1 = 45, X2 = 30, Y2 = 30 });
            Device.WaitUntil(() => IsAt(stabilizer.GetActualStabilizerPositions(), 45, 45, 42, Device.StartPosition), 20, "the first mirror at its position");
            Assert.True(IsAt(stabilizer.GetCurrentStabilizerPositions(), 45, 45, 42, Device.StartPosition));
        }
    }

    /// <summary>
    /// Also requires HasSecondMirror. Each axis must be within 0.01 units, one motor step.
    /// </summary>
    static bool IsAt(DoubleXYPositions positions, double x1, double y1, double x2, double y2)
    {
        return positions.HasSecondMirror && Math.Abs(positions.X1 - x1) < 0.01 && Math.Abs(positions.Y1 - y1) < 0.01
            && Math.Abs(positions.X2 - x2) < 0.01 && Math.Abs(positions.Y2 - y2) < 0.01;
    }
}
