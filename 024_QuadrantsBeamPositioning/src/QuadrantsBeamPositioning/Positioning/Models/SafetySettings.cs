namespace QuadrantsBeamPositioning.Positioning.Models
{
    public class SafetySettings
    {
        /// <summary>
        /// Fix positions which deviate from current position too much.
        /// </summary>
        public bool LimitPositionDeviation { get; set; }

        /// <summary>
        /// Lock position if X or Y diameter change too much
        /// </summary>
        public bool LimitBeamDiameterChange { get; set; }

        /// <summary>
        /// Ignore positions which are close to current, but
        /// the centroid position jumped suspicously far from the other position
        /// </summary>
        public bool IgnoreFastJumps { get; set; }

        /// <summary>
        /// Dont allow motors to move too far, controlled
        /// by a configuration file of the motors
        /// </summary>
        public bool LimitMotorPositions { get; set; }

        //
        // Values for each of the safety checks
        //

        public bool MinPowerLimit { get; set; } = true;
        public double MinPowerRequired { get; set; } = 0.06;

        /// <summary>
        /// Used both as the limit on beam distance for starting calibration and as the per-axis
        /// bound during axis sweeps.
        /// </summary>
        public double MaxDeviationFromSetpoint { get; set; } = 0.7;
        public double MaxBeamDiameterChangePercentage { get; set; } = 15;
        public double FastJumpDistance { get; set; } = 0.3;

        /// <summary>
        /// Maximum allowed motor travel from its default position, in motor units.
        /// </summary>
        public double MaxMotorDeviationFromDefault { get; set; } = 15;
    }
}
