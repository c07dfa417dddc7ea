/*
 * Drives the PID controller with simulated measurements: a closed proportional loop that must
 * settle on its setpoint, and a zero-crossing rule under which a sign change of the error clears
 * the integral only outside a threshold.
 */
using System;
using System.Threading;
using EvmeVia.Software.PIDController;
using Xunit;

public class PIDControllerTests
{
    [Fact]
    public void StepOnAnAxis_Settles()
    {
        var pid = new PIDController { Setpoint = 10 };
        pid.Settings.PGain = 0.5;
        double position = 0;

        for (int i = 0; i < 40; i++)
        {
            // Each returned correction is added to the position, closing the loop.
            position += pid.NewValueMeasured(position);
        }

        // Two decimals: within 0.005 of 10 after 40 steps.
        Assert.Equal(10, position, 2);
        Assert.True(pid.CurrentAbsoluteError < 0.01);
    }

    [Theory]
    [InlineData(0.5, new[] { false, false, true })]
    [InlineData(0, new[] { false, true, false })]
    public void ZeroCrossings_ResetTheIntegralAndIgnoreErrorsInsideTheThreshold(double treshold, bool[] crossings)
    {
        var pid = new PIDController { Setpoint = 0 };
        pid.Settings.ZeroCrossingDetectionTreshold = treshold;
        pid.Settings.EnableIntegralOnlyForSmallDeviations = false;
        pid.Settings.IGain = 1;
        // Errors 2, 1, −0.3, −2: with threshold 0.5 the crossing to −0.3 is ignored and the step
        // to −2 resets; with 0 the crossing to −0.3 resets.
        var values = new[] { 2, 1, -0.3, -2 };

        pid.NewValueMeasured(values[0]);
        for (int i = 1; i < values.Length; i++)
        {
            // Lets time pass between measurements for the integral.
            Thread.Sleep(20);
            pid.NewValueMeasured(values[i]);
            Assert.Equal(crossings[i - 1], pid.IntegralCorrection == 0);
        }
    }
}
