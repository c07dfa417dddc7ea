namespace Mint.OpticalSystem
{
    /// <summary>
    /// Decides whether a new position replaces an existing one or is added to it.
    /// </summary>
    public enum PositionConflictOption
    {
        Overwrite,
        Additive,
        /// <summary>
        /// Wins over every other position of the motor, whatever the device order; among several,
        /// the one with the highest priority wins.
        /// </summary>
        ForceOverrideOutsidePriority
    }
}
