/*
 * Simulates a beam position detector for use without hardware. Each GetBeamPosition call adds
 * random jitter to a stored position and pulls it a fraction of the way toward a drift target.
 * When feedback is off, the target wanders every half second within about ±1. When feedback is on,
 * the target is pinned to the origin and the pull is much stronger. Callers steer the target
 * through SetBeamTarget.
 */
using System;
using BeamPositioning.Models;
using Utils;

namespace QuadrantsBeamPositioning.Detectors.Dummy
{
    public class DummyPositionProvider : IBeamPositionProvider
    {
        public bool UseInternalTrigger { get; set; } = true;
        public double ExternalTriggerDelay { get; set; }

        Random Rand { get; } = new Random();

        BeamPosition LastPosition { get; set; } = new BeamPosition();

        /// <summary>
        /// The drift target is the point the simulated beam creeps toward; it starts at (0.3, 0.3)
        /// until the first drift update or SetBeamTarget replaces it.
        /// </summary>
        private double DriftTargetX { get; set; } = 0.3;
        private double DriftTargetY { get; set; } = 0.3;
        /// <summary>
        /// Starting at MinValue makes the first drift update fire on the first call.
        /// </summary>
        private DateTime LastDriftUpdateTime { get; set; } = DateTime.MinValue;

        public DummyPositionProvider(Func<bool> getIsFeedbackEnabled = null)
        {
            LastPosition = new BeamPosition
            {
                Intensity = 0.4,
                X = 0.1,
                Y = -0.05
            };
            GetIsFeedbackEnabled = getIsFeedbackEnabled;
        }

        public Func<bool> GetIsFeedbackEnabled { get; set; }

        public void SetBeamTarget(double x, double y)
        {
            DriftTargetX = x;
            DriftTargetY = y;
        }

        public BeamPosition GetBeamPosition(bool forceUpdate = false)
        {
            // A null callback counts as feedback disabled.
            var isFeedbackEnabled = GetIsFeedbackEnabled != null && GetIsFeedbackEnabled();
            if (!isFeedbackEnabled)
            {
                UpdateDriftTargetsIfNeeded();
            }
            else
            {
                DriftTargetX = 0;
                DriftTargetY = 0;
            }
            // The jitter per axis is uniform in ±0.5/noise, so about ±0.0005 with feedback and
            // ±0.0025 without.
            double noise = isFeedbackEnabled ? 1000.0 : 200;
            LastPosition.Y += (Rand.NextDouble() - 0.5) / noise;
            LastPosition.X += (Rand.NextDouble() - 0.5) / noise;
            LastPosition.Intensity += (Rand.NextDouble() - 0.5) / 1000;

            // Each call moves X and Y by (target − current)/convergence. For example, X = 0.1 with
            // target 0.3 moves about 0.0000667 per call without feedback. With feedback and target
            // 0, X = 0.1 moves 0.02 toward zero.
            int convergence = isFeedbackEnabled ? 5 : 3000;

            LastPosition.X += (DriftTargetX - LastPosition.X) / convergence;
            LastPosition.Y += (DriftTargetY - LastPosition.Y) / convergence;


            return LastPosition.DeepCloneUsingJsonSerialization();
        }

        private void UpdateDriftTargetsIfNeeded()
        {
            // Rate-limited to once per 0.5 s of wall time, so the drift speed does not depend on
            // how often positions are polled.
            if (DateTime.UtcNow - LastDriftUpdateTime > TimeSpan.FromSeconds(0.5))
            {
                LastDriftUpdateTime = DateTime.UtcNow;
                DriftTargetX = DriftTargetX = DriftTargetX + (Rand.NextDouble() - 0.5);
                DriftTargetY = DriftTargetY = DriftTargetY + (Rand.NextDouble() - 0.5);

                // A target that reaches ±1.0 is pulled back to ±0.8; for example, 0.9 + 0.3 = 1.2
                // becomes 0.8.
                if (DriftTargetX >= 1.0)
                {
                    DriftTargetX = 0.8;
                }
                if (DriftTargetY >= 1.0)
                {
                    DriftTargetY = 0.8;
                }
                if (DriftTargetX <= -1.0)
                {
                    DriftTargetX = -0.8;
                }
                if (DriftTargetY <= -1.0)
                {
                    DriftTargetY = -0.8;
                }

            }
        }

        public bool CheckConnection() => true;
    }
}
