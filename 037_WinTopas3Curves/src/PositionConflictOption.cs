namespace WinTopas3Curves
{
    /// <summary>
    /// Defines option when two interactions want to set different motor positions.
    /// </summary>
    public enum PositionConflictOption
    {
        /// <summary>
        /// No conflict. In this case only one interaction can use that motor.
        /// </summary>
        None,

        /// <summary>
        /// In this case positions of motor is summed.
        /// </summary>
        Additive
    }
}
