/*
 * Checks that a BeamController for stage 2 writes its seven values under the injection's device
 * name into a fresh archive folder, and that a reader created over that folder reads them back.
 * The fake motors sit at 10.1 and 9.95, and the MirrorBeam is built from them. The test waits
 * until five X values are stored, then leaves the using block to dispose the controller before it
 * checks what was logged. The finally block removes the folder.
 */
using System;
using System.IO;
using System.Linq;
using QuadrantsBeamPositioning.Positioning;
using SylaTec;
using Xunit;

public class BeamLoggingTests
{
    [Fact]
    public void BeamValues_AreLoggedToTheArchive_AndReadBackBySylaTec()
    {
        // A random eight-character suffix gives each run its own folder, and the finally block
        // deletes it even when an assertion fails.
        var root = Path.Combine(Path.GetTempPath(), "BeamLogs-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        var xMotor = new FakeMotor(10.1);
        var yMotor = new FakeMotor(9.95);
        var injection = new Injection { SylosLogsRoot = root, LoggingIntervalMs = 100 };
        try
        {
            var reader = new ReaderFactory(root, ReaderFactory.ReaderType.LocalDalvolia, false).CreateReader();
            // The reader puts a NaN point before a day's late first value and across gaps.
            double[] Logged(string name) => reader.LoadMeasurements(DateTime.Today, DateTime.Today, injection.SylosDeviceName, name, 1).YValues.Where(d => !double.IsNaN(d)).ToArray();
            using (var controller = new BeamController(2, injection, new MirrorBeam(xMotor, yMotor), xMotor, yMotor, Wait.Logger))
            {
                Assert.Equal(new[] { "Stage2_X", "Stage2_Y", "Stage2_Intensity", "Stage2_MotorX", "Stage2_MotorY", "Stage2_IsFeedbackEnabled", "Stage2_IsOnTarget" },
                    controller.GetDataTypesToLog());
                // Five points are enough to check. The closing brace right after this wait
                // disposes the controller, so the checks below run on values that are already
                // written.
                Wait.Until(() => Logged("Stage2_X.txt").Length >= 5, 10, "five logged positions");
            }

            Assert.Contains(injection.SylosDeviceName, reader.GetDevices());
            Assert.Contains("Stage2_MotorY.txt", reader.GetDataTypes(injection.SylosDeviceName).Select(d => d.filename));
            Assert.All(Logged("Stage2_X.txt"), d => Assert.Equal(0.2, d, 6));
            Assert.All(Logged("Stage2_Y.txt"), d => Assert.Equal(-0.1, d, 6));
            Assert.All(Logged("Stage2_Intensity.txt"), d => Assert.Equal(0.5, d, 6));
            Assert.All(Logged("Stage2_MotorX.txt"), d => Assert.Equal(10.1, d, 6));
            Assert.All(Logged("Stage2_IsFeedbackEnabled.txt"), d => Assert.Equal(0, d));
            var times = reader.LoadMeasurements(DateTime.Today, DateTime.Today, injection.SylosDeviceName, "Stage2_X.txt", 1).XValues;
            // Every X time stamp must fall within the last minute, and none may be later than now.
            Assert.True(times.Last() <= DateTime.Now && times.First() >= DateTime.Now.AddMinutes(-1));
        }
        finally
        {
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }
    }
}
