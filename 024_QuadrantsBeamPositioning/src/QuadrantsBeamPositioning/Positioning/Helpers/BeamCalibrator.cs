/*
 * Finds which beam axis each of two motors drives and how far each motor must move per unit of
 * beam shift, then turns that into PID settings. Calibrate sweeps each motor in turn with
 * TestSingleAxis. Each sweep steps the motor outward from its start in growing steps, first up and
 * then down, keeps snapshots while the beam stays bright and within limits, and sends the motor
 * back to its start. DecideAxisAndGain turns each sweep into an axis choice and a signed gain, and
 * SetAxisPIDParameters writes them into the positioner. GetAxisTestingRangeAsync reuses the sweep
 * to bound the random targets that CalibrationTester drives the motors to while it records how the
 * feedback recovers.
 */
using Accord.Statistics;
using BeamPositioning.Models;
using Mint.Abstractions.Generic;
using MoreLinq;
using QuadrantsBeamPositioning.Positioning.Models;
using QuadrantsBeamPositioning.Positioning.Motors;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utils;

namespace QuadrantsBeamPositioning.Positioning.Helpers
{
    /// <summary>
    /// Outcome of Calibrate; on failure only Success and ErrorMessage are set, and the axes and
    /// gains keep their defaults.
    /// </summary>
    class CalibrationResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }

        // Axis the motor moved mostly in respect to those axes
        public DecideAxisResult XAxisResult { get; set; }
        public DecideAxisResult YAxisResult { get; set; }

        /// <summary>
        /// Change in motor target per unit of beam shift along the chosen axis, as computed by
        /// DecideAxisAndGain; its sign decides whether the positioner is inverted.
        /// </summary>
        public double XAxisGain { get; set; }
        public double YAxisGain { get; set; }

        /// <summary>
        /// True when the motor behind the X positioner moves the beam mainly along Y.
        /// </summary>
        public bool AreAxesSwapped => XAxisResult == DecideAxisResult.Y;
    }


    // Auto calibration which tries to find meaning to each motor
    static class BeamCalibrator
    {
        /// <summary>
        /// Refuses to start unless there is enough power and the beam lies within
        /// MaxDeviationFromSetpoint. It then sweeps the X motor completely before the Y motor, so
        /// each sweep starts from a settled motor. PID settings are written only when both axes are
        /// decided and differ.
        /// </summary>
        internal static async Task<CalibrationResult> Calibrate(SingleAxisPositioner xPositioner, SingleAxisPositioner yPositioner,
            Func<bool, PositioningSnapshot> getCurrentSnapshot, Func<bool> getHasEnoughPower, SafetySettings safetySettings, ILogger logger, CancellationToken cancel)
        {
            var currentSnapshot = getCurrentSnapshot(false);
            if (getHasEnoughPower() == false || currentSnapshot.BeamPosition.Distance > safetySettings.MaxDeviationFromSetpoint)
            {
                logger?.Error("Calibration could not be started. Not enough beam power (enough? {HasEnoughPower}) or beam distance ({BeamDistance}) is larger than {allowedDistance}",
                    getHasEnoughPower(), currentSnapshot.BeamPosition.Distance, safetySettings.MaxDeviationFromSetpoint);
                return new CalibrationResult() { Success = false, ErrorMessage = $"Not enough beam power or beam is out of safety limits ({safetySettings.MaxDeviationFromSetpoint})" };
            }

            // A sweep counts as one axis only if the standard deviation along that axis is at
            // least 1.7 times the deviation along the other, so r must be at least 1.7 or at most
            // about 0.59.
            var ratio = 1.7;

            // Step base √10 gives offsets of 0.001, 0.0032, 0.01, 0.032, 0.1 and so on, so the
            // step grows tenfold every two iterations.
            var xTestResults = await TestSingleAxis(xPositioner.Motor, getCurrentSnapshot, safetySettings, Math.Sqrt(10), cancel);
            var (xResult, xAxisGain) = DecideAxisAndGain(xTestResults, true, logger, ratio);

            var yTestResults = await TestSingleAxis(yPositioner.Motor, getCurrentSnapshot, safetySettings, Math.Sqrt(10), cancel);
            var (yResult, yAxisGain) = DecideAxisAndGain(yTestResults, false, logger, ratio);

            // A sweep cut short by a stop leaves the axes as they were.
            cancel.ThrowIfCancellationRequested();

            // Each motor must move the beam along a different axis
            if ((int)xResult * (int)yResult != -1)
            {
                logger?.Error("Failed to determine axes directions. Both axes seem to respond in the same way or changes are not big enough.");
                return new CalibrationResult() { Success = false, ErrorMessage = "Failed to determine axes directions. Both axes seem to respond in the same way or changes are not big enough." };
            }

            SetAxisPIDParameters(xPositioner, xAxisGain);
            SetAxisPIDParameters(yPositioner, yAxisGain);

            return new CalibrationResult() { Success = true, XAxisResult = xResult, YAxisResult = yResult, XAxisGain = xAxisGain, YAxisGain = yAxisGain };
        }

        /// <summary>
        /// A negative gain means the beam and the motor move in opposite senses, so the sign goes
        /// into Invert and only the magnitude goes into the PID. Example: rawGain −0.8 sets Invert,
        /// and if the formatted half-magnitude parses back to 0.4, then P = 0.4, I = 0.08 and D =
        /// 0.04.
        /// </summary>
        static void SetAxisPIDParameters(SingleAxisPositioner axis, double rawGain)
        {
            axis.Invert = rawGain < 0.0;
            var gain = double.Parse(doubleToNiceString.ToNiceString(Math.Abs(rawGain) / 2.0, 3, true), CultureInfo.InvariantCulture);

            axis.PID.Settings.PGain = gain;
            axis.PID.Settings.IGain = gain / 5.0;
            axis.PID.Settings.DGain = gain / 10.0;
        }

        /// <summary>
        /// The result always starts with the snapshot taken before any move, followed by each
        /// accepted step. A step that is out of range, drops intensity below 70 % of the start, or
        /// pushes X or Y past MaxDeviationFromSetpoint ends the current leg and is not recorded.
        /// The down leg starts 0.001 below the start position, not from where the up leg stopped.
        /// Cancellation during a move ends the sweep, and the motor is sent back to its start
        /// position in every case.
        /// </summary>
        internal static async Task<List<PositioningSnapshot>> TestSingleAxis(IMotorProvider motor, Func<bool, PositioningSnapshot> getCurrentSnapshot, SafetySettings safetySettings, double stepBase, CancellationToken cancel)
        {
            var startup = getCurrentSnapshot(true);
            var startupPos = motor.GetActualPosition();

            // Moving motor up or down
            bool directionUp = true;
            double minStepSize = 0.001;

            int iteration = 0;
            List<PositioningSnapshot> snapshots = new List<PositioningSnapshot>();

            // Save startup
            snapshots.Add(startup);

            while (cancel.IsCancellationRequested == false)
            {
                var sign = directionUp ? 1 : -1;
                // The offset is measured from the start position, not from the last step: with
                // base 2, going down at iteration 3 gives newPosition = start − 0.008.
                var newPositionO = sign * minStepSize * Math.Pow(stepBase, iteration);
                var newPosition = startupPos + newPositionO;

                // An out-of-range target is not sent, but the code still takes the snapshot and
                // runs the leg-ending check below.
                var canSetPos = motor.IsPositionInRange(newPosition);
                if (canSetPos)
                {
                    motor.TrySetPosition(newPosition);
                    try
                    {
                        await MotorHelpers.WaitTillMotorReachedPosition(motor, TimeSpan.FromSeconds(20), cancel);

                        // One more delay to allow beam position to settle
                        await Task.Delay(20, cancel);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }

                var current = getCurrentSnapshot(true);
                if (canSetPos == false ||
                    current.BeamPosition.Intensity / startup.BeamPosition.Intensity < 0.7 ||
                    Math.Abs(current.BeamPosition.X) > safetySettings.MaxDeviationFromSetpoint ||
                    Math.Abs(current.BeamPosition.Y) > safetySettings.MaxDeviationFromSetpoint
                   )
                {
                    // Already testing the down direction
                    // Otherwhise switch to it
                    if (directionUp == false)
                        break;

                    directionUp = false;
                    // Resetting the iteration makes the down leg begin with the smallest step.
                    iteration = 0;
                }
                else
                {
                    snapshots.Add(current);
                    iteration++;
                }
            }

            // Return to startup
            motor.TrySetPosition(startupPos);
            // This wait uses the same token, so it throws if cancellation has been requested and
            // the motor is still moving after the initial delay.
            await MotorHelpers.WaitTillMotorReachedPosition(motor, TimeSpan.FromSeconds(20), cancel);

            return snapshots;
        }

        /// <summary>
        /// The axis is decided by comparing the spread of beam X with the spread of beam Y over the
        /// sweep. The gain comes from the two snapshots with the lowest and highest target of the
        /// moved motor. Example with ratio 1.7: stdx 0.2 and stdy 0.05 give r = 4, so the axis is
        /// X; extremes at targets 0.999 and 1.1 with beam X of 0.3 and −0.2 give a gain of 0.101 /
        /// −0.5 = −0.202. The failed results carry −1 or r where a gain would go.
        /// </summary>
        static Tuple<DecideAxisResult, double> DecideAxisAndGain(List<PositioningSnapshot> snapshots, bool isMotorXMoved, ILogger logger, double requiredRatio = 3.0)
        {
            if (snapshots.Count < 2)
            {
                logger?.Error("Failed to decide axis and gain. Snapshot count is not enough, must be atleast 2");
                return Tuple.Create(DecideAxisResult.Failed, -1.0);
            }

            var stdx = snapshots.Select(d => d.BeamPosition.X).ToArray().StandardDeviation();
            var stdy = snapshots.Select(d => d.BeamPosition.Y).ToArray().StandardDeviation();
            // If stdy is zero, r becomes infinite or NaN. NaN is treated as undecided.
            var r = stdx / stdy;

            // Inside the band from 1/ratio to ratio the beam moved comparably on both axes, so
            // neither axis can be picked.
            if (double.IsNaN(r) || (r < requiredRatio && r > 1.0 / requiredRatio))
            {
                logger?.Error("Both axes are moving when adjusting the positioner. Cant decide is it X or Y. Calculated ratio is {Ratio}", r);
                return Tuple.Create(DecideAxisResult.Failed, r);
            }

            var isBeamXMoved = (stdx > stdy);

            // MoreLinq's MinBy and MaxBy return every tied element; FirstOrDefault takes the first
            // of them.
            var minSnapshot = snapshots.MinBy(d => isMotorXMoved ? d.MotorXTargetPosition : d.MotorYTargetPosition).FirstOrDefault();
            var maxSnapshot = snapshots.MaxBy(d => isMotorXMoved ? d.MotorXTargetPosition : d.MotorYTargetPosition).FirstOrDefault();

            // Target positions are used rather than actual positions, so the gain reflects the
            // commanded steps.
            var motorDiff = isMotorXMoved ? (maxSnapshot.MotorXTargetPosition - minSnapshot.MotorXTargetPosition) : maxSnapshot.MotorYTargetPosition - minSnapshot.MotorYTargetPosition;
            var beamDiff = isBeamXMoved ? (maxSnapshot.BeamPosition.X - minSnapshot.BeamPosition.X) : (maxSnapshot.BeamPosition.Y - minSnapshot.BeamPosition.Y);
            var axisGain = motorDiff / beamDiff;

            logger?.Information("Axis test result: {Axis}", isBeamXMoved ? 'X' : 'Y');
            return Tuple.Create(isBeamXMoved ? DecideAxisResult.X : DecideAxisResult.Y, axisGain);
        }

        // Output: min, max
        internal static async Task<DoubleRange> GetAxisTestingRangeAsync(IMotorProvider motor, AxisType axisType, Func<bool, PositioningSnapshot> getCurrentSnapshot, SafetySettings safetySettings, CancellationToken cancel)
        {
            var testResult = await TestSingleAxis(motor, getCurrentSnapshot, safetySettings, 2.0, cancel);
            var minAxisPosition = testResult.Min(d => axisType == AxisType.X ? d.MotorXTargetPosition : d.MotorYTargetPosition);
            var maxAxisPosition = testResult.Max(d => axisType == AxisType.X ? d.MotorXTargetPosition : d.MotorYTargetPosition);

            var diff = new DoubleRange(minAxisPosition, maxAxisPosition);
            return new DoubleRange(diff.From - diff.Diff / 3.0, diff.To + diff.Diff / 3.0);
        }
    }

    /// <summary>
    /// Stress test of the tuned feedback: it repeatedly sends both motors to random targets inside
    /// the swept ranges and records how the feedback brings the beam back.
    /// </summary>
    class CalibrationTester
    {
        /// <summary>
        /// A single shared generator, so successive draws continue one sequence instead of
        /// reseeding.
        /// </summary>
        static Random Random { get; } = new Random();

        /// <summary>
        /// Callbacks into the running positioner; TriggerFeedbackState switches the feedback on
        /// with true and off with false.
        /// </summary>
        internal class CalibrationTestInputs
        {
            internal SingleAxisPositioner XAxisPositioner { get; set; }
            internal SingleAxisPositioner YAxisPositioner { get; set; }

            internal Func<bool, PositioningSnapshot> GetPositioningSnapshot { get; set; }
            internal Func<bool> GetIsBeamInInnerTarget { get; set; }
            internal Action<bool> TriggerFeedbackState { get; set; }
            internal Func<uint> GetBeamOnTargetCounter { get; set; }

            internal Func<TimeSpan> GetLastTimeToReachTarget { get; set; }

            /// <summary>
            /// Each test gets its own folder below, where its results are written.
            /// </summary>
            internal string TestsFolder { get; set; }
        }

        /// <summary>
        /// Runs until cancelled, with feedback off while the random targets are set. Each run then
        /// records feedback steps for up to 10 s, or until the on-target counter passes 100. The
        /// finished runs are returned and written to the test's folder.
        /// </summary>
        internal static async Task<List<PositioningTestResult>> PerformPositioningTest(CalibrationTestInputs inputs, SafetySettings safetySettings, CancellationToken cancel)
        {
            // The first six characters of a new GUID name this test's folder under Tests_01.
            var testId = Guid.NewGuid().ToString().Substring(0, 6);
            var testFolder = System.IO.Path.Combine(inputs.TestsFolder, "Tests_01", testId);
            System.IO.Directory.CreateDirectory(testFolder);

            // If the beam is not on target yet, let the feedback bring it there first
            if (!inputs.GetIsBeamInInnerTarget())
            {
                inputs.TriggerFeedbackState(true);
                await Task.Delay(TimeSpan.FromSeconds(5));
                inputs.TriggerFeedbackState(false);
            }

            // Limit the range to safe area
            var xRange = await BeamCalibrator.GetAxisTestingRangeAsync(inputs.XAxisPositioner.Motor, AxisType.X, inputs.GetPositioningSnapshot, safetySettings, cancel);
            var yRange = await BeamCalibrator.GetAxisTestingRangeAsync(inputs.YAxisPositioner.Motor, AxisType.Y, inputs.GetPositioningSnapshot, safetySettings, cancel);

            int index = 0;
            List<PositioningTestResult> results = new List<PositioningTestResult>();
            while (!cancel.IsCancellationRequested)
            {
                var targetX = RandomInRange(xRange);
                var targetY = RandomInRange(yRange);

                // Feedback is switched off before the jump, so only the commanded move acts on the
                // motors.
                inputs.TriggerFeedbackState(false);
                inputs.XAxisPositioner.Motor.TrySetPosition(targetX);
                inputs.YAxisPositioner.Motor.TrySetPosition(targetY);

                await Task.Delay(100);

                // Stopping while the motors travel ends the test with the runs finished so far.
                try
                {
                    // A wait that times out returns false, and that value is ignored here, so the
                    // run continues from wherever the motor stopped.
                    await MotorHelpers.WaitTillMotorReachedPosition(inputs.XAxisPositioner.Motor, TimeSpan.FromSeconds(10), cancel);
                    await MotorHelpers.WaitTillMotorReachedPosition(inputs.YAxisPositioner.Motor, TimeSpan.FromSeconds(10), cancel);
                }
                catch (TaskCanceledException)
                {
                    break;
                }

                // One more delay to allow beam position to settle
                await Task.Delay(100);

                // Before is also the first step and After the last, so Steps covers the whole
                // feedback trace.
                var result = new PositioningTestResult() { Index = index };
                result.Before = inputs.GetPositioningSnapshot(false);
                result.Steps.Add(result.Before);
                inputs.TriggerFeedbackState(true);

                var startTime = DateTime.Now;
                do
                {
                    await Task.Delay(100);
                    result.Steps.Add(inputs.GetPositioningSnapshot(false));

                    // limit: 10sec OR 100pts
                    if (DateTime.Now - startTime > TimeSpan.FromSeconds(10))
                        break;
                    // The counter is read from the positioner and is not reset here; if it is
                    // still above 100 from an earlier run, this run ends after one step.
                    if (inputs.GetBeamOnTargetCounter() > 100)
                        break;
                }
                while (true);
                result.After = inputs.GetPositioningSnapshot(false);
                result.IsSuccess = inputs.GetIsBeamInInnerTarget();
                result.TimeToReachOnTarget = inputs.GetLastTimeToReachTarget();
                result.Steps.Add(result.After);
                index++;
                results.Add(result);
            }

            // Results are written only after the loop ends, so an exception thrown mid-test leaves
            // no file.
            System.IO.File.WriteAllText(System.IO.Path.Combine(testFolder, "results.json"), Newtonsoft.Json.JsonConvert.SerializeObject(results, Newtonsoft.Json.Formatting.Indented));
            return results;
        }

        /// <summary>
        /// Returns a uniform value from From up to but not including From + Diff, since NextDouble
        /// lies in [0, 1).
        /// </summary>
        static double RandomInRange(DoubleRange range)
        {
            var r = Random.NextDouble();
            return range.From + range.Diff * r;
        }
    }
}
