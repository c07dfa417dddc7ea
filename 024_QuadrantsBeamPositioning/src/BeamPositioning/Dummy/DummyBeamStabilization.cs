/*
 * Simulates a beam stabilizer with no hardware behind it. An optimization run finishes after a
 * fixed delay and sets the bounds flags according to ShouldFailHint. Position queries return new,
 * otherwise empty two-mirror position objects. Moving, disposing and applying settings change no
 * state, and applying settings only checks the argument's type. The NotifyPropertyChanged aspect
 * raises change notifications for the properties, including when the background task updates them.
 */
namespace BeamPositioning.Dummy
{
    using BeamPositioning.Models;
    using global::PostSharp.Patterns.Model;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;

    [SuppressMessage("pplint-rules", "PPL003:ShouldUseNotifyProperty", Justification = "does't work with postsharp")]
    [SuppressMessage("pplint-rules", "PPL003", Justification = "does't work with postsharp")]
    [SuppressMessage("pplint-rules", "PPL004", Justification = "does't work with postsharp")]
    [NotifyPropertyChanged]
    public class DummyBeamStabilization
        : IBeamStabilization
    {
        public bool IsBeamWithinInnerBounds { get; set; } = true;

        public bool AllStagesPowerUnderThreshold { get; private set; }

        public bool IsSingleOptimizationRunning { get; private set; }

        private string TracePrepend => "Dummy beam optimizer: ";

        public bool IsBeamWithinOuterBounds { get; set; } = true;

        /// <summary>
        /// True only after MarkCurrentPositionAsDefault has run, and stays true until
        /// ClearDefaultPosition is called.
        /// </summary>
        public bool HasDefaultPosition => this.DefaultPosition != null;

        public DoubleXYPositions DefaultPosition { get; private set; }

        public void MarkCurrentPositionAsDefault()
        {
            // Stores a new object from GetCurrentStabilizerPositions, so the default always has
            // HasSecondMirror set and nothing else.
            this.DefaultPosition = this.GetCurrentStabilizerPositions();
        }

        public void ClearDefaultPosition()
        {
            this.DefaultPosition = null;
        }

        public bool ShouldFailHint { get; set; }

        public void StartOptimizeOnce()
        {
            // Set before the task starts, so callers see a run in progress as soon as this method
            // returns.
            this.IsSingleOptimizationRunning = true;
            // The returned task is not awaited, so the method returns while the simulated run
            // continues in the background.
            Task.Factory.StartNew(
                async () =>
                    {
                        await Task.Delay(3000);

                        // A failing run clears both bounds flags. A successful run sets only the
                        // inner flag and leaves the outer flag unchanged.
                        if (this.ShouldFailHint)
                        {
                            this.IsBeamWithinInnerBounds = false;
                            this.IsBeamWithinOuterBounds = false;
                        }
                        else
                        {
                            this.IsBeamWithinInnerBounds = true;
                        }

                        this.IsSingleOptimizationRunning = false;
                    });
        }

        public void StartOptimizeOnceCustomDuration(TimeSpan maxDuration)
        {
            // maxDuration is ignored, so every run takes the same fixed three-second delay.
            this.StartOptimizeOnce();
        }

        public void StopOptimizations()
        {
            // Only clears the flag. A pending run still applies its bounds changes and clears the
            // flag again when its delay ends.
            this.IsSingleOptimizationRunning = false;
        }

        public void MoveToPositions(DoubleXYPositions positions)
        {
        }

        public void Dispose()
        {
        }

        public DoubleXYPositions GetCurrentStabilizerPositions()
        {
            return new DoubleXYPositions() { HasSecondMirror = true };
        }

        public DoubleXYPositions GetActualStabilizerPositions()
        {
            return new DoubleXYPositions() { HasSecondMirror = true };
        }

        public void ApplySettings(object settings)
        {
            // A null argument also fails this check. A valid Settings instance is accepted but its
            // values are not stored.
            if (!(settings is Settings))
            {
                throw new ArgumentException("Please provide instance of type Settings");
            }
        }

        public object GetSettings()
        {
            return new Settings() { PropA = 1, PropB = 3 };
        }

        public List<BeamPosition> GetCurrentBeamPositions()
        {
            // Two fixed samples are returned, with intensities 0.4 and 0.8, on either side of X =
            // 0.
            var positions = new List<BeamPosition>
                                {
                                    new BeamPosition
                                        {
                                            Intensity = 0.4,
                                            X = 0.02,
                                            Y = 0.03
                                        },
                                    new BeamPosition { Intensity = 0.8, X = -0.02, Y = 0.01 }
                                };
            return positions;
        }

        public class Settings
        {
            public double PropA { get; set; }

            public double PropB { get; set; }
        }
    }
}
