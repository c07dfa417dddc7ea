/*
 * Runs the beam controller against fake motors and a simulated mirror beam. Calibration must
 * discover axis swapping, inversion and gains, refuse to start without power or far from the
 * setpoint, and stop on request with the motors restored; the positioning test must bring a
 * displaced beam back and write its run to disk. Measurements arrive while the test runs, so each
 * test waits with Wait.Until for the state it needs before acting, and disposes the controller at
 * the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BeamPositioning.Models;
using Newtonsoft.Json.Linq;
using QuadrantsBeamPositioning.Positioning;
using QuadrantsBeamPositioning.Positioning.Helpers;
using Xunit;

public class BeamCalibratorTests
{
    [Fact]
    public async Task Calibrate_SwappedAndInvertedMirror_TheAxesLearnTheirBeamAxisDirectionAndGain()
    {
        var xMotor = new FakeMotor(10.03);
        var yMotor = new FakeMotor(9.96);
        // The X motor moves the beam down along Y, the Y motor up along X.
        var beam = new MirrorBeam(xMotor, yMotor) { Swapped = true, XGain = -2, YGain = 2 };
        using (var controller = new BeamController(1, new Injection(), beam, xMotor, yMotor, Wait.Logger))
        {
            // Calibration starts only after a measurement shows enough power.
            Wait.Until(() => controller.HasEnoughPower, 5, "a powered beam");

            await controller.CalibrateAsync();

            // An empty message means success.
            Assert.Equal("", controller.CalibrationErrorMessage);
            Assert.True(controller.Settings.IsCalibrated);
            // The swapped mirror is learnt as SwitchXY, the negative X gain as an inverted X axis.
            Assert.True(controller.Settings.SwitchXY);
            Assert.True(controller.XAxisPositioner.Invert);
            Assert.False(controller.YAxisPositioner.Invert);
            // Half the motor units a beam unit: 1 / 2 / 2.
            Assert.Equal(0.25, controller.XAxisPositioner.PID.Settings.PGain);
            Assert.Equal(0.05, controller.YAxisPositioner.PID.Settings.IGain, 9);
            // Calibration returns the X motor to where it started.
            Assert.Equal(10.03, xMotor.GetActualPosition(), 9);
            // Calibration leaves feedback off; it is turned on explicitly next.
            Assert.False(controller.IsFeedbackEnabled);

            controller.TriggerFeedbackState(true);
            controller.IsInShortTermstabilizationMode = true;
            // The mode clears itself once the beam reaches the inner target.
            Wait.Until(() => !controller.IsInShortTermstabilizationMode, 20, "the inner target");
            Assert.InRange(beam.GetBeamPosition().Distance, 0, 0.03);
        }
    }

    [Fact]
    public async Task Calibrate_RefusedWithoutPowerOrFarFromTheSetpoint_StoppedWhenAsked()
    {
        var xMotor = new FakeMotor(10);
        var yMotor = new FakeMotor(10);
        // Too weak for the power check.
        var beam = new MirrorBeam(xMotor, yMotor) { Intensity = 0.01 };
        using (var controller = new BeamController(1, new Injection(), beam, xMotor, yMotor, Wait.Logger))
        {
            Wait.Until(() => controller.LastPosition != null, 5, "a position");
            await controller.CalibrateAsync();
            Assert.StartsWith("Not enough beam power", controller.CalibrationErrorMessage);

            beam.Intensity = 0.5;
            // Moving the X motor half a unit puts the beam past X = 0.9, outside the safety
            // limits.
            xMotor.TrySetPosition(10.5);
            Wait.Until(() => controller.HasEnoughPower && controller.LastPosition.X > 0.9, 5, "a far beam");
            await controller.CalibrateAsync();
            Assert.Contains("out of safety limits", controller.CalibrationErrorMessage);

            xMotor.TrySetPosition(10);
            Wait.Until(() => controller.LastPosition.X < 0.01, 5, "the beam back");
            var calibration = controller.CalibrateAsync();
            // Leaves time for calibration to get under way before it is stopped.
            Thread.Sleep(700);
            Assert.True(controller.IsCalibrating);
            controller.StopCalibration();
            await calibration;
            Assert.Equal("Calibration was stopped.", controller.CalibrationErrorMessage);
            // Stopping puts the motor target back at its start.
            Assert.Equal(10, xMotor.GetTargetPosition(), 9);
            Assert.False(controller.Settings.IsCalibrated);
            Assert.False(controller.IsCalibrating);
        }
    }

    [Fact]
    public async Task PositioningTest_RandomStartsAreBroughtBackAndTheRunsWrittenToTheTestFolder()
    {
        var xMotor = new FakeMotor(10.005);
        var yMotor = new FakeMotor(10);
        var beam = new MirrorBeam(xMotor, yMotor);
        var folder = Path.Combine(Path.GetTempPath(), "PositioningTests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        using (var controller = new BeamController(1, new Injection(), beam, xMotor, yMotor, Wait.Logger))
        using (var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
        {
            // Fixed settings instead of calibration: axes not inverted, proportional gain 0.25 on
            // both.
            controller.ApplySettings(new BeamSettings { XAxisInvert = false, YAxisInvert = false, XAxisPID = StabilizationTests.Pid(0.25), YAxisPID = StabilizationTests.Pid(0.25) });
            controller.Settings.Safety.MaxDeviationFromSetpoint = 0.1;
            Wait.Until(() => controller.IsBeamInInnerTarget, 5, "the inner target");

            // The test runs until stopped: here once the first run's beam stays on target.
            var inputs = new CalibrationTester.CalibrationTestInputs
            {
                XAxisPositioner = controller.XAxisPositioner,
                YAxisPositioner = controller.YAxisPositioner,
                GetPositioningSnapshot = controller.GetCurrentSnapshot,
                GetIsBeamInInnerTarget = () => controller.IsBeamInInnerTarget,
                TriggerFeedbackState = controller.TriggerFeedbackState,
                GetBeamOnTargetCounter = () =>
                {
                    // Once the controller counts three, this cancels the token so the test ends
                    // after this run, and reports 101.
                    if (controller.BeamOnTargetCounter < 3)
                        return controller.BeamOnTargetCounter;
                    stop.Cancel();
                    return 101;
                },
                GetLastTimeToReachTarget = () => controller.LastTimeToReachTarget,
                TestsFolder = folder,
            };

            var results = await CalibrationTester.PerformPositioningTest(inputs, controller.Settings.Safety, stop.Token);

            var run = Assert.Single(results);
            Assert.True(run.IsSuccess);
            Assert.True(run.Steps.Count >= 3);
            Assert.Same(run.Before, run.Steps.First());
            Assert.True(run.TimeToReachOnTarget > TimeSpan.Zero);
            Assert.InRange(run.After.BeamPosition.Distance, 0, 0.03);

            // Runs go into numbered subfolders; the first, Tests_01, holds one results.json
            // somewhere below it.
            var written = JArray.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "Tests_01"), "results.json", SearchOption.AllDirectories).Single()));
            Assert.True((bool)written.Single()["IsSuccess"]);
            // Deleted only here, after the assertions have passed.
            Directory.Delete(folder, true);
        }
    }
}
