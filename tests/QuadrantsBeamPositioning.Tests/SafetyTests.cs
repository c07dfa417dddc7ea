/*
 * Checks how a BeamController reacts to its safety checker. Critical faults (the beam diameter
 * grows, the beam leaves the allowed deviation, or a motor strays from its default) must stop the
 * loop and keep the motors still until the errors are cleared and feedback is turned back on. Mild
 * faults (too little power, a fast jump) only pause corrections while they last and then clear
 * themselves. ScriptedBeam returns whatever BeamPosition the test last assigned, and Stage builds
 * a controller already holding the beam on target. Each test changes only a reading or a motor,
 * then waits on the loop through Wait and Injection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using BeamPositioning.Models;
using QuadrantsBeamPositioning.Positioning;
using QuadrantsBeamPositioning.Positioning.Helpers;
using Utils;
using Xunit;

/// <summary>
/// A detector that reads whatever the test puts before it.
/// </summary>
class ScriptedBeam : IBeamPositionProvider
{
    /// <summary>
    /// X and Y are not set and both diameters are 100, so a new Stage reads on target; the later
    /// diameter of 130 is measured against this 100.
    /// </summary>
    public BeamPosition Position { get; set; } = new BeamPosition { Intensity = 0.5, DiameterX = 100, DiameterY = 100, CanMeasureDiameter = true };
    public bool UseInternalTrigger { get; set; } = true;
    public double ExternalTriggerDelay { get; set; }
    /// <summary>
    /// Each read goes through DeepCloneUsingJsonSerialization of the current Position, so assigning
    /// a new Position changes what the controller's next read returns.
    /// </summary>
    public BeamPosition GetBeamPosition(bool forceUpdate = false) => Position.DeepCloneUsingJsonSerialization();
    public bool CheckConnection() => true;
}

public class SafetyTests
{
    /// <summary>
    /// A stage on target with feedback on, every safety check enabled, no averaging, and every
    /// error id the checker reports.
    /// </summary>
    sealed class Stage : IDisposable
    {
        public FakeMotor XMotor { get; } = new FakeMotor(10);
        public FakeMotor YMotor { get; } = new FakeMotor(10);
        public ScriptedBeam Beam { get; } = new ScriptedBeam();
        /// <summary>
        /// X1 and Y1 of 10 equal both motors' start, so with MaxMotorDeviationFromDefault of 0.5
        /// the test's move to 10.6 is 0.6 away and past the limit.
        /// </summary>
        public Injection Injection { get; } = new Injection { DefaultPosition = new DoubleXYPositions { X1 = 10, Y1 = 10, X2 = 5, Y2 = 5 } };
        public BeamController Controller { get; }
        /// <summary>
        /// Guarded by its own lock because the handler below can run on the controller's thread
        /// while the test polls HasReported.
        /// </summary>
        public List<int> Reported { get; } = new List<int>();

        public Stage()
        {
            Controller = new BeamController(1, Injection, Beam, XMotor, YMotor, Wait.Logger);
            var settings = new BeamSettings { AveragerSamples = 1 };
            settings.Safety.LimitBeamDiameterChange = true;
            settings.Safety.IgnoreFastJumps = true;
            settings.Safety.LimitPositionDeviation = true;
            settings.Safety.LimitMotorPositions = true;
            // With the beam on centre, a reading more than 0.3 from it gives 404, and two readings
            // more than 0.2 apart give 403.
            settings.Safety.MaxDeviationFromSetpoint = 0.3;
            settings.Safety.FastJumpDistance = 0.2;
            settings.Safety.MaxMotorDeviationFromDefault = 0.5;
            Controller.ApplySettings(settings);
            Controller.SafetyChecker.Errors.CollectionChanged += (s, e) =>
            {
                // Other actions are ignored, so Reported keeps every id ever raised, even after
                // ClearErrors, rather than the current errors.
                if (e.Action == NotifyCollectionChangedAction.Add)
                    lock (Reported)
                        Reported.AddRange(e.NewItems.Cast<SafetyError>().Select(d => d.ErrorId));
            };
            // Feedback and short-term stabilization are both on before the wait, so every test
            // starts with the loop actively correcting.
            Controller.TriggerFeedbackState(true);
            Controller.IsInShortTermstabilizationMode = true;
            Wait.Until(() => Controller.IsBeamInInnerTarget, 5, "the inner target");
        }

        public bool HasReported(int errorId)
        {
            lock (Reported)
                return Reported.Contains(errorId);
        }

        public void Dispose() => Controller.Dispose();
    }

    /// <summary>
    /// 401 the beam grows by 30%, 404 it leaves the allowed deviation, 405 a mirror motor leaves
    /// the allowed range around its default position.
    /// </summary>
    [Theory]
    [InlineData(401)]
    [InlineData(404)]
    [InlineData(405)]
    public void CriticalFault_StopsTheLoopUntilTheErrorsAreCleared(int errorId)
    {
        using (var stage = new Stage())
        {
            // 401: diameter X of 130 against 100 is 30% growth. 404: (0.15, 0.35) lies sqrt(0.145)
            // ≈ 0.38 from centre, beyond 0.3. 405: the X motor at 10.6 is 0.6 from its default.
            if (errorId == 401)
                stage.Beam.Position = new BeamPosition { Intensity = 0.5, DiameterX = 130, DiameterY = 100, CanMeasureDiameter = true };
            else if (errorId == 404)
                stage.Beam.Position = new BeamPosition { X = 0.15, Y = 0.35, Intensity = 0.5, DiameterX = 100, DiameterY = 100, CanMeasureDiameter = true };
            else
                stage.XMotor.TrySetPosition(10.6);

            // The single critical stop must also have switched feedback and short-term
            // stabilization off and left the error flagged critical, as the asserts below check.
            Wait.Until(() => stage.Injection.CriticalStops == 1, 5, "the loop stopped");
            Assert.False(stage.Controller.IsFeedbackEnabled);
            Assert.True(stage.HasReported(errorId));
            Assert.Contains(stage.Controller.SafetyChecker.Errors, d => d.ErrorId == errorId && d.IsCritical);
            Assert.True(stage.Controller.SafetyChecker.HasCriticalErrors);
            Assert.False(stage.Controller.IsInShortTermstabilizationMode);

            // Out of target, the axes stay put.
            stage.Beam.Position = new BeamPosition { X = 0.1, Y = 0.1, Intensity = 0.5, DiameterX = 130, DiameterY = 100, CanMeasureDiameter = true };
            // Moves are counted now; after five whole passes the count must be the same, because
            // the critical errors still block the loop.
            var moves = stage.XMotor.Moves + stage.YMotor.Moves;
            Wait.Passes(stage.Injection, 5);
            Assert.Equal(moves, stage.XMotor.Moves + stage.YMotor.Moves);
            Assert.True(stage.Controller.SafetyChecker.HasCriticalErrors);

            // The X motor returns to its default before clearing, so the 405 case is not raised
            // again. One pass lets the loop read the motor there.
            stage.XMotor.TrySetPosition(10);
            Wait.Passes(stage.Injection, 1);
            stage.Controller.SafetyChecker.ClearErrors();
            Assert.False(stage.Controller.SafetyChecker.HasErrors);
            stage.Controller.TriggerFeedbackState(true);
            // More than moves + 1 means at least two new moves; the beam at (0.1, 0.1) is off
            // centre on both axes.
            Wait.Until(() => stage.XMotor.Moves + stage.YMotor.Moves > moves + 1, 5, "corrections again");
            Assert.True(stage.Controller.IsFeedbackEnabled);
        }
    }

    [Fact]
    public void LostPositions_MarkTheStageDisconnected()
    {
        using (var stage = new Stage())
        {
            Assert.True(stage.Controller.IsConnected);
            // With no position to read, the controller's loop must report IsConnected false within
            // 5 s.
            stage.Beam.Position = null;
            Wait.Until(() => !stage.Controller.IsConnected, 5, "the lost connection");
        }
    }

    [Fact]
    public void MildFaults_PauseTheCorrectionsWhileTheyLast()
    {
        using (var stage = new Stage())
        {
            // 402: too little power.
            stage.Beam.Position = new BeamPosition { X = 0.1, Y = 0.1, Intensity = 0.01, DiameterX = 100, DiameterY = 100, CanMeasureDiameter = true };
            Wait.Until(() => stage.HasReported(402), 5, "the power error");
            // Counted only after 402 is seen, so corrections made before the low reading took
            // effect are not included.
            var moves = stage.XMotor.Moves + stage.YMotor.Moves;
            Wait.Passes(stage.Injection, 5);
            Assert.Equal(moves, stage.XMotor.Moves + stage.YMotor.Moves);
            Assert.True(stage.Controller.IsFeedbackEnabled);
            Assert.False(stage.Controller.SafetyChecker.HasCriticalErrors);

            stage.Beam.Position = new BeamPosition { X = 0.1, Y = 0.1, Intensity = 0.5, DiameterX = 100, DiameterY = 100, CanMeasureDiameter = true };
            // Restoring the intensity clears 402 without ClearErrors. Because (0.1, 0.1) is off
            // centre, the loop then moves the motors again.
            Wait.Until(() => !stage.Controller.SafetyChecker.HasErrors, 5, "the power error gone");
            Wait.Until(() => stage.XMotor.Moves + stage.YMotor.Moves > moves, 5, "corrections again");

            // 403: a jump further than the fast-jump distance is reported, and gone on the next
            // reading that does not jump.
            stage.Beam.Position = new BeamPosition { X = -0.15, Y = 0.1, Intensity = 0.5, DiameterX = 100, DiameterY = 100, CanMeasureDiameter = true };
            // From (0.1, 0.1) to (-0.15, 0.1) is a jump of 0.25, past 0.2. The new point is about
            // 0.18 from centre, inside 0.3, so 404 is not expected.
            Wait.Until(() => stage.HasReported(403), 5, "the fast jump");
            Wait.Until(() => !stage.Controller.SafetyChecker.HasErrors, 5, "the fast jump gone");
            Assert.True(stage.Controller.IsFeedbackEnabled);
            Assert.Equal(0, stage.Injection.CriticalStops);
        }
    }
}
