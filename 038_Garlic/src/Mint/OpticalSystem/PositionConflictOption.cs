namespace Mint.OpticalSystem
{
    /// <summary>
    /// Decides whether a new position replaces an existing one or is added to it.
    /// </summary>
    public enum PositionConflictOption
    {
        Overwrite,
        Additive
    }
}
