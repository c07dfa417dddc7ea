using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BeamPositioning.Models;
using MoreLinq;
using QuadrantsBeamPositioning.Positioning;

namespace QuadrantsBeamPositioning.Beam
{
    public partial class DualBeamViewModel
    {
        #region Public methods

        /// <summary>
        /// Optimizes the multiple step positioner with the given stages. Greedy variation of the
        /// single optimization process.
        /// </summary>
        /// <param name="maxDuration">TimeSpan which should not be exceeded by the optimizer</param>
        /// <param name="disableStabilizationAfterwards"> If true, the stabilizer will not reactivate after optimization</param>
        /// <param name="cancel">Token for cancellations triggered outside</param>
        public async Task OptimizeOnceMultipleStepPositioner(TimeSpan maxDuration, bool disableStabilizationAfterwards,
            CancellationToken cancel)
        {
            // The optimizer stops on outside cancellation or when maxDuration has elapsed,
            // whichever comes first; every await below observes this token or one derived from the
            // same inputs.
            var linkedToken =
                CancellationTokenSource.CreateLinkedTokenSource(cancel, new CancellationTokenSource(maxDuration).Token)
                    .Token;
            var needToRestartStabilization = false;


            try
            {
                // Polls every 20 ms until the earlier run clears the flag, and warns only on the
                // first pass. Only cancel or maxDuration can end the wait.
                while (IsSingleOptimizationRunning)
                {
                    await Task.Delay(20);
                    if (needToRestartStabilization == false)
                        Logger.Warning("Waiting for previous optimization to finish before starting a new one.");
                    needToRestartStabilization = true;
                    // A caller that gives up while waiting owns nothing: OnOptimizeOnceEnd would
                    // clear the other run's flag and end its short-term stabilization.
                    if (linkedToken.IsCancellationRequested)
                        return;
                }

                IsSingleOptimizationRunning = true;


                // The first section gets its own time budget from StepOneMaxDuration, so there is
                // time left for the second-mirror step.
                var bailoutAfterFirstSection =
                    CancellationTokenSource.CreateLinkedTokenSource(cancel, new CancellationTokenSource(StepOneMaxDuration(maxDuration)).Token);
                // Runs at least one pass over all stages. It repeats only in iterative mode, and
                // only while the beam is outside the inner bounds and the step-one budget has not
                // run out.
                do
                {
                    var stageIndices = Stages.Select(d => d.Index).ToList();

                    try
                    {
                        await OptimizeOneIterationSelectedStages(stageIndices, bailoutAfterFirstSection.Token);
                    }
                    catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                    {
                    }
                } while (UseIterative && IsBeamWithinInnerBounds == false && !bailoutAfterFirstSection.IsCancellationRequested);

                bailoutAfterFirstSection = null;

                if (EnableSecondMirrorOnlyFineAdjustments)
                {
                    // Step 2: if there is free time left (which there should be if the configuration is valid), try
                    // centering the second mirror.
                    var bailoutAfterSecondSection = CancellationTokenSource.CreateLinkedTokenSource(cancel, new CancellationTokenSource(StepTwoMaxDuration(maxDuration)).Token);

                    // Fine adjustment touches only the last stage in Stages.
                    var stagesParam = new List<int>() { Stages.Last().Index};

                    await OptimizeOneIterationSelectedStages(stagesParam, bailoutAfterSecondSection.Token);
                }


                // The outcome is judged against the outer bounds, not the inner bounds used for
                // iterating.
                await OnOptimizeOnceEnd(disableStabilizationAfterwards, IsBeamWithinOuterBounds, cancel);
                IsSingleOptimizationRunning = false;
            }

            catch (TaskCanceledException e1)
            {
                // Every cancellation or failure path still calls OnOptimizeOnceEnd, so
                // stabilization is restored or disabled as requested. It is passed the original
                // token, not the timed one.
                await OnOptimizeOnceEnd(disableStabilizationAfterwards, IsBeamWithinOuterBounds, cancel);
            }

            catch (OperationCanceledException e2)
            {
                await OnOptimizeOnceEnd(disableStabilizationAfterwards, IsBeamWithinOuterBounds, cancel);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Single optimization failed with unknown exception");
                await OnOptimizeOnceEnd(disableStabilizationAfterwards, IsBeamWithinOuterBounds, cancel);
            }

            // Clears the flag on every path, so a waiting caller can proceed even after an
            // exception.
            IsSingleOptimizationRunning = false;
        }

        /// <summary>
        /// Runs one stabilization pass over the selected stages, one stage after the other, and waits
        /// until each of them has finished its short term stabilization.
        /// </summary>
        /// <param name="stages">Indices of the stages to be used in this pass</param>
        /// <param name="cancel">Token for cancellations triggered outside</param>
        public async Task OptimizeOneIterationSelectedStages(List<int> stages, CancellationToken cancel)
        {
            foreach (var stage in Stages.Where(d => stages.Contains(d.Index)))
            {
                // In sequential mode only the current stage drives feedback. The other selected
                // stages are switched off while it settles.
                if (MultiStepStrategy == MultiStepStabilizationStrategy.OneByOne)
                {
                    MoreEnumerable.ForEach(Stages.Where(d => stages.Contains(d.Index) && d != stage),
                        (d) => { d.TriggerFeedbackState(false); });
                }

                stage.TriggerFeedbackState(true);
                stage.IsInShortTermstabilizationMode = true;
                stage.ResetNoPowerDurationMeasurer();

                // Checks every 50 ms. The stage is done once it leaves short-term mode or has had
                // no signal for longer than MaxSecondsToWaitForSignal. Mixed mode also moves on
                // once the beam is in the outer target, and Together mode after one tick.
                do
                {
                    await Task.Delay(50, cancel);

                    if (MultiStepStrategy == MultiStepStabilizationStrategy.Mixed && stage.IsBeamInOuterTarget)
                        break;
                    if (MultiStepStrategy == MultiStepStabilizationStrategy.Together)
                        break;
                } while (!(stage.HasNoPowerFor.TotalSeconds > MaxSecondsToWaitForSignal) && stage.IsInShortTermstabilizationMode);
            }

            // Once the stages have been stepped through, feedback is enabled on all of them
            // together before waiting for each to settle.
            MoreEnumerable.ForEach(Stages.Where(d => stages.Contains(d.Index)),
                (stage) => { stage.IsFeedbackEnabled = true; });

            foreach (var stage in Stages.Where(d => stages.Contains(d.Index)))
            {
                do
                {
                    await Task.Delay(50, cancel);
                } while (!(stage.HasNoPowerFor.TotalSeconds > MaxSecondsToWaitForSignal) && stage.IsInShortTermstabilizationMode);
            }
        }

        #endregion
    }
}
