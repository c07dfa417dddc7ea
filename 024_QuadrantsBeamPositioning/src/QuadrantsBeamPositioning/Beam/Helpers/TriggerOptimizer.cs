/*
 * Tunes a trigger delay by sweeping it and keeping the value at which the measured beam intensity
 * peaks. A coarse pass scans from 0.01 to 300 in 0.4 steps. A fine pass then scans ±3 around the
 * coarse peak in 0.05 steps. Each pass applies every candidate through the setter before reading a
 * position. On cancellation or a failed read, the delay saved at the start is put back.
 */
using BeamPositioning.Models;
using MoreLinq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuadrantsBeamPositioning.Beam.Helpers
{
    internal static class TriggerOptimizer
    {

        internal static async Task OptimizeTriggerDelayAsync(Func<BeamPosition> getCurrentPosition, Func<double> getCurrentDelay,
            Action<double> setNewDelay, ILogger logger, CancellationToken cancel)
        {
            var currentDelay = getCurrentDelay();

            double bestDelay = await FindBestDelayInRangeAsync(getCurrentPosition, setNewDelay, from: 0.01, to: 300, stepSize: 0.4, cancel: cancel);

            if (cancel.IsCancellationRequested)
            {
                // The sweep leaves its last candidate applied, so the saved delay must be written
                // back.
                setNewDelay(currentDelay);
                return;
            }

            if (double.IsNaN(bestDelay))
            {
                setNewDelay(currentDelay);
                logger.Error("Failed to find delay for quadrant board (Stage 1). Setting delay to {Current}", currentDelay);
                return;
            }

            // The window is clamped to the coarse range. For example, a coarse peak of 1.2 gives a
            // window from 0.01 to 4.2.
            double finalBestDelay = await FindBestDelayInRangeAsync(getCurrentPosition, setNewDelay, from: Math.Max(0.01, bestDelay - 3), to: Math.Min(300, bestDelay + 3), stepSize: 0.05, cancel: cancel);


            if (cancel.IsCancellationRequested)
            {
                setNewDelay(currentDelay);
                return;
            }
            if (double.IsNaN(finalBestDelay))
            {
                setNewDelay(currentDelay);
                logger.Error("Failed to find delay for quadrant board (Stage 2). Setting delay to {Current}", currentDelay);
                return;
            }

            logger.Information("Optimal external trigger delay found: {BestDelay}", finalBestDelay);
            setNewDelay(finalBestDelay);
        }

        private static async Task<double> FindBestDelayInRangeAsync(Func<BeamPosition> getCurrentPosition,
            Action<double> setNewDelay, double from, double to, double stepSize, CancellationToken cancel)
        {
            List<Tuple<double, BeamPosition>> result = new List<Tuple<double, BeamPosition>>();
            // The upper bound is exclusive, and the delay is built by repeated addition, so the
            // final candidate can drift slightly from an exact multiple of the step.
            for (double delay = from; delay < to; delay += stepSize)
            {
                if (cancel.IsCancellationRequested)
                {
                    break;
                }

                setNewDelay(delay);
                BeamPosition pos = getCurrentPosition();
                if (pos == null)
                {
                    // A single null reading abandons the whole pass, and the caller then restores
                    // the original delay.
                    return double.NaN;
                }
                result.Add(Tuple.Create(delay, pos));
                await Task.Delay(5);
            }

            if (cancel.IsCancellationRequested)
            {
                return double.NaN;
            }

            // MaxBy yields every entry that shares the top intensity; First keeps one of them, and
            // only its delay is returned.
            return result.MaxBy(d => d.Item2.Intensity).First().Item1;
        }
    }
}
