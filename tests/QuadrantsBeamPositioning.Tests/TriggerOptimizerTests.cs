/*
 * Runs TriggerOptimizer.OptimizeTriggerDelayAsync against a detector whose intensity depends on
 * the current delay. It checks that the optimizer settles on the delay with the strongest signal,
 * and that it restores the starting delay when readings stop or the run is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BeamPositioning.Models;
using QuadrantsBeamPositioning.Beam.Helpers;
using Serilog;
using Xunit;

public class TriggerOptimizerTests
{
    static readonly ILogger Logger = new LoggerConfiguration().CreateLogger();

    /// <summary>
    /// A detector behind an external trigger: the signal is strongest at the best delay and falls
    /// off around it. It stops answering after AnswersLeft readings.
    /// </summary>
    class TriggeredDetector
    {
        public double Delay { get; set; } = 0.1;
        public double BestDelay { get; set; } = 42.3;
        public int AnswersLeft { get; set; } = int.MaxValue;
        public int Readings { get; private set; }
        public Action OnReading { get; set; }

        public BeamPosition Read()
        {
            Readings++;
            OnReading?.Invoke();
            // Readings and OnReading count the call before this check, so AnswersLeft 20 gives 20
            // positions and a null on the 21st call.
            if (AnswersLeft-- <= 0)
                return null;
            // exp(−((Delay − BestDelay) / 2)²) is 1 at the best delay, e^−1 ≈ 0.37 two away, and
            // almost zero at the default 0.1.
            return new BeamPosition { X = 0.01, Y = -0.02, Intensity = Math.Exp(-Math.Pow((Delay - BestDelay) / 2.0, 2)) };
        }
    }

    [Fact]
    public async Task OptimizeTriggerDelay_KeepsTheDelayOfTheStrongestSignal()
    {
        var detector = new TriggeredDetector();

        await TriggerOptimizer.OptimizeTriggerDelayAsync(detector.Read, () => detector.Delay, d => detector.Delay = d, Logger, CancellationToken.None);

        Assert.Equal(42.3, detector.Delay, 1);
        Assert.True(Math.Abs(detector.Delay - 42.3) <= 0.05, detector.Delay.ToString());
    }

    [Fact]
    public async Task OptimizeTriggerDelay_RestoresTheStartingDelayWhenTheDetectorStopsAnswering()
    {
        var detector = new TriggeredDetector { Delay = 12.5, AnswersLeft = 20 };

        await TriggerOptimizer.OptimizeTriggerDelayAsync(detector.Read, () => detector.Delay, d => detector.Delay = d, Logger, CancellationToken.None);

        Assert.Equal(12.5, detector.Delay);
        Assert.Equal(21, detector.Readings);
    }

    [Fact]
    public async Task OptimizeTriggerDelay_RestoresTheStartingDelayWhenCancelled()
    {
        var detector = new TriggeredDetector { Delay = 7 };
        using (var cancel = new CancellationTokenSource())
        {
            detector.OnReading = () =>
            {
                // Cancels during the 30th reading; Readings of 30 afterwards shows that no reading
                // followed the cancellation.
                if (detector.Readings == 30)
                    cancel.Cancel();
            };

            await TriggerOptimizer.OptimizeTriggerDelayAsync(detector.Read, () => detector.Delay, d => detector.Delay = d, Logger, cancel.Token);
        }

        Assert.Equal(7, detector.Delay);
        Assert.Equal(30, detector.Readings);
    }
}
