/*
 * Builds the in-memory hardware the controller tests run on and checks closed-loop stabilization
 * with it. FakeMotor keeps a commanded target and reports it once MoveTime has passed. MirrorBeam
 * derives the detector reading from both motors' current positions, so every move a BeamController
 * makes changes what it reads on a later pass. Injection acts as the hosting stabilizer: it counts
 * loop passes, holds the shutter state and records out-of-outer-target calls and critical stops.
 * Wait polls conditions or counts passes, so tests need no fixed sleeps. The tests cover
 * convergence after a disturbance, no power or a closed shutter, and how settings and the zero
 * offset reach the axes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using BeamPositioning.Models;
using QuadrantsBeamPositioning.Positioning;
using QuadrantsBeamPositioning.Positioning.Models;
using Serilog;
using Xunit;

/// <summary>
/// A motor kept in memory: a move takes MoveTime, during which it reports moving and stays where
/// it was; every target it is given is published.
/// </summary>
class FakeMotor : IMotorProvider
{
    readonly Subject<MotorMovedData> moved = new Subject<MotorMovedData>();
    readonly object sync = new object();
    /// <summary>
    /// The motor reports start until MoveTime has passed since moveStart, and target after that;
    /// moveStart of MinValue makes a new motor count as arrived at once.
    /// </summary>
    double start;
    double target;
    DateTime moveStart = DateTime.MinValue;

    public FakeMotor(double position, double min = 0, double max = 20)
    {
        start = target = position;
        Min = min;
        Max = max;
    }

    public double Min { get; }
    public double Max { get; }
    public TimeSpan MoveTime { get; set; } = TimeSpan.FromMilliseconds(30);
    public int Moves { get; private set; }
    public bool IsMotorAvailable => true;
    public IObservable<MotorMovedData> MotorMovedObservable => moved.AsObservable();

    bool Arrived => DateTime.UtcNow - moveStart >= MoveTime;

    public double GetActualPosition()
    {
        lock (sync)
            return Arrived ? target : start;
    }

    public double GetTargetPosition()
    {
        lock (sync)
            return target;
    }

    public bool TrySetPosition(double position)
    {
        double previous;
        lock (sync)
        {
            previous = target;
            // If a move is still running, the motor keeps reporting its old start. Example: at 10,
            // set 11, then 10 ms later set 12: start stays 10 and the clock restarts, so it reads
            // 10 for another 30 ms, then 12.
            start = Arrived ? target : start;
            target = position;
            moveStart = DateTime.UtcNow;
            // Every call counts, even one to the current target or outside Min..Max, since nothing
            // here rejects or clamps a position.
            Moves++;
        }
        // Published after the lock is released, so subscribers never run while holding sync.
        moved.OnNext(new MotorMovedData { PreviousTargetPosition = previous, TargetPosition = position });
        return true;
    }

    public bool IsMotorMoving()
    {
        lock (sync)
            return !Arrived;
    }

    /// <summary>
    /// Both checks are the same inclusive Min..Max test; TrySetPosition consults neither.
    /// </summary>
    public bool IsPositionInSafeRange(double position) => IsPositionInRange(position);
    public bool IsPositionInRange(double position) => position >= Min && position <= Max;
    public double GetMaxMotorPosition() => Max;
    public double GetMinMotorPosition() => Min;
}

/// <summary>
/// A beam steered by two mirror motors: on the detector it lies at Gain times each motor's offset
/// from its centre, the X motor moving the beam along X (or along Y when Swapped).
/// </summary>
class MirrorBeam : IBeamPositionProvider
{
    public MirrorBeam(FakeMotor xMotor, FakeMotor yMotor)
    {
        XMotor = xMotor;
        YMotor = yMotor;
    }

    public FakeMotor XMotor { get; }
    public FakeMotor YMotor { get; }
    public double XCentre { get; set; } = 10;
    public double YCentre { get; set; } = 10;
    public double XGain { get; set; } = 2;
    public double YGain { get; set; } = 2;
    public bool Swapped { get; set; }
    public double Intensity { get; set; } = 0.5;
    public bool UseInternalTrigger { get; set; } = true;
    public double ExternalTriggerDelay { get; set; }

    public BeamPosition GetBeamPosition(bool forceUpdate = false)
    {
        // With the defaults, an X motor at 10.2 and a Y motor at 9.85 give X = 2 × 0.2 = 0.4 and Y
        // = 2 × −0.15 = −0.3. Lowering XCentre by 0.015 moves X by +0.03 without any motor move.
        var byX = XGain * (XMotor.GetActualPosition() - XCentre);
        var byY = YGain * (YMotor.GetActualPosition() - YCentre);
        // Follows GetActualPosition, so during a move the reading still shows the old spot; no
        // diameter is set.
        return new BeamPosition { X = Swapped ? byY : byX, Y = Swapped ? byX : byY, Intensity = Intensity };
    }

    public bool CheckConnection() => true;
}

/// <summary>
/// What the stabilizer that hosts a controller gives it, and what the controller tells it back.
/// </summary>
class Injection : IBeamPositionerInjection
{
    readonly List<int> outOfOuterTarget = new List<int>();
    int criticalStops;
    int passes;

    public string SylosLogsRoot { get; set; } = "";
    public int LoggingIntervalMs { get; set; } = 100;
    /// <summary>
    /// The first six hex digits of a new GUID give each Injection its own device name.
    /// </summary>
    public string SylosDeviceName { get; set; } = "Beam1 " + Guid.NewGuid().ToString("N").Substring(0, 6) + " positioning";
    public int BeamId { get; set; } = 1;
    public bool SensorRequiresTrigger { get; set; }
    public double SensorExternalTriggerFrequencyHz { get; set; }
    public DoubleXYPositions DefaultPosition { get; set; }
    public bool IsShutterOpen { get; set; } = true;

    public int CriticalStops => criticalStops;

    public List<int> OutOfOuterTarget
    {
        get
        {
            // A copy is taken under the lock, so a test can search it while the loop adds stage
            // indexes.
            lock (outOfOuterTarget)
                return outOfOuterTarget.ToList();
        }
    }

    /// <summary>
    /// The controller's loop asks once at the start of each pass.
    /// </summary>
    public int Passes => passes;

    public bool GetIsShutterOpen()
    {
        // Interlocked because the loop's thread increments while the test thread reads Passes.
        Interlocked.Increment(ref passes);
        return IsShutterOpen;
    }

    public bool BeamOutOfOuterTargetHook(int stageIndex)
    {
        lock (outOfOuterTarget)
            outOfOuterTarget.Add(stageIndex);
        return true;
    }

    public void StopOnCriticalAction() => Interlocked.Increment(ref criticalStops);
}

static class Wait
{
    /// <summary>
    /// No sink is configured, so the controllers' log events are dropped.
    /// </summary>
    public static readonly ILogger Logger = new LoggerConfiguration().CreateLogger();

    public static void Until(Func<bool> condition, int seconds, string what)
    {
        var clock = Stopwatch.StartNew();
        // The condition is tried before any sleep, so a condition that already holds returns at
        // once. After that it is polled every 20 ms until the time runs out, and then a
        // TimeoutException names what was awaited.
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(seconds))
                throw new TimeoutException($"{what} not within {seconds} s.");
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Until the loop has run count whole passes after this call.
    /// </summary>
    public static void Passes(Injection injection, int count)
    {
        var start = injection.Passes;
        // Requires more than start + count because the pass running at the call may be half done.
        // For start 7 and count 5 it waits for the 13th pass start, which ends the fifth whole
        // pass.
        Until(() => injection.Passes > start + count, 10, count + " passes of the loop");
    }
}

public class StabilizationTests
{
    [Fact]
    public void MirrorBeam_ThePIDOfEachAxisBringsTheBeamBackAfterADisturbance()
    {
        // Beam at (0.4, −0.3), 0.5 from centre.
        var xMotor = new FakeMotor(10.2);
        var yMotor = new FakeMotor(9.85);
        var beam = new MirrorBeam(xMotor, yMotor);
        var injection = new Injection();
        using (var controller = new BeamController(1, injection, beam, xMotor, yMotor, Wait.Logger))
        {
            // The motors move the beam the way they are calibrated to, at half the error a step.
            controller.ApplySettings(new BeamSettings { XAxisInvert = false, YAxisInvert = false, XAxisPID = Pid(0.25), YAxisPID = Pid(0.25) });
            controller.TriggerFeedbackState(true);

            Wait.Until(() => controller.IsBeamInInnerTarget, 15, "the inner target");
            // Checked on the beam itself, independent of what the controller believes.
            Assert.InRange(beam.GetBeamPosition().Distance, 0, 0.03);

            // Between the inner and the outer target the axes rest.
            var moves = xMotor.Moves + yMotor.Moves;
            // Shifts the reading by +0.03 in X without moving a motor.
            beam.XCentre -= 0.015;
            Wait.Passes(injection, 10);
            Assert.Equal(moves, xMotor.Moves + yMotor.Moves);
            Assert.True(controller.IsBeamOnTarget);

            // Out of the outer target the stabilizer is told, and the beam is brought back.
            beam.XCentre -= 0.2;
            // 1 is the index the controller was built with.
            Wait.Until(() => injection.OutOfOuterTarget.Contains(1), 5, "the out-of-outer-target hook");
            Wait.Until(() => controller.IsBeamInInnerTarget, 15, "the inner target again");
            Assert.True(xMotor.Moves + yMotor.Moves > moves);
        }
    }

    [Fact]
    public void NoPower_NoCorrectionsAndTheNoPowerTimeGrows_ClosedShutterHoldsTheCorrections()
    {
        // Beam at (0.4, 0.4), off centre, so any move would be a correction; an intensity of 0.01
        // is too little power.
        var xMotor = new FakeMotor(10.2);
        var yMotor = new FakeMotor(10.2);
        var beam = new MirrorBeam(xMotor, yMotor) { Intensity = 0.01 };
        var injection = new Injection();
        using (var controller = new BeamController(1, injection, beam, xMotor, yMotor, Wait.Logger))
        {
            controller.ApplySettings(new BeamSettings { XAxisInvert = false, YAxisInvert = false, XAxisPID = Pid(0.25), YAxisPID = Pid(0.25) });
            controller.TriggerFeedbackState(true);
            // Restarts the no-power clock so HasNoPowerFor is measured from here.
            controller.ResetNoPowerDurationMeasurer();

            Wait.Until(() => controller.HasNoPowerFor.TotalSeconds >= 0.8, 5, "no power for 0.8 s");
            Assert.False(controller.HasEnoughPower);
            Assert.InRange(controller.HasNoPowerFor.TotalSeconds, 0.8, 5);
            // No move at all since construction: without power the loop never corrects.
            Assert.Equal(0, xMotor.Moves + yMotor.Moves);
            Assert.True(controller.IsFeedbackEnabled);

            injection.IsShutterOpen = false;
            beam.Intensity = 0.5;
            Wait.Until(() => controller.HasEnoughPower, 5, "power");
            // Power back zeroes HasNoPowerFor at once, but with the shutter reported closed, five
            // passes still bring no move.
            Assert.Equal(TimeSpan.Zero, controller.HasNoPowerFor);
            Wait.Passes(injection, 5);
            Assert.Equal(0, xMotor.Moves + yMotor.Moves);

            injection.IsShutterOpen = true;
            Wait.Until(() => controller.IsBeamInInnerTarget, 15, "the inner target");
        }
    }

    [Fact]
    public void Settings_TheAxesKeepTheirPIDAndDirection_AndTheZeroOffsetMovesTheTarget()
    {
        var xMotor = new FakeMotor(10.1);
        var yMotor = new FakeMotor(10);
        var beam = new MirrorBeam(xMotor, yMotor);
        // Feedback is never turned on here, so the motors stay put and the reading changes only
        // through the offset.
        using (var controller = new BeamController(2, new Injection(), beam, xMotor, yMotor, Wait.Logger))
        {
            controller.ApplySettings(new BeamSettings { XAxisInvert = false, YAxisInvert = true, XAxisPID = Pid(0.3), AveragerSamples = 1 });
            var settings = controller.GetSettings();
            Assert.Equal(0.3, settings.XAxisPID.PGain);
            // GetSettings returns the very object the Y positioner's PID uses, so editing it
            // changes that positioner; YAxisPID was never set.
            Assert.Same(controller.YAxisPositioner.PID.Settings, settings.YAxisPID);
            Assert.False(controller.XAxisPositioner.Invert);
            Assert.True(controller.YAxisPositioner.Invert);

            // The X motor at 10.1 reads 2 × 0.1 = 0.2.
            Wait.Until(() => controller.LastPosition != null && Math.Abs(controller.LastPosition.X - 0.2) < 1e-9, 5, "the position");
            controller.SetCurrentPositionAsZero();
            // settings was fetched before SetCurrentPositionAsZero yet shows XOffset 0.2, so it is
            // the controller's live settings object.
            Assert.Equal(0.2, settings.XOffset, 9);
            Wait.Until(() => Math.Abs(controller.LastPosition.X) < 1e-9, 5, "the position at the new zero");
            Assert.True(controller.IsBeamInInnerTarget);

            controller.ClearZeroOffset();
            Wait.Until(() => Math.Abs(controller.LastPosition.X - 0.2) < 1e-9, 5, "the position without offset");
        }
    }

    internal static EvmeVia.Software.PIDController.PIDControllerSettings Pid(double pGain)
    {
        return new EvmeVia.Software.PIDController.PIDControllerSettings
        {
            ResetIntegralOnZeroCrossing = true,
            EnableIntegralOnlyForSmallDeviations = true,
            IntegralSmallDeviationMax = 0.2,
            DisableDifferentialForSmallDeviations = true,
            DifferentialSmallDeviations = 0.1,
            ProportionalSmallDeviations = 0.05,
            PGain = pGain,
            IGain = pGain / 5,
            DGain = pGain / 10,
        };
    }
}
