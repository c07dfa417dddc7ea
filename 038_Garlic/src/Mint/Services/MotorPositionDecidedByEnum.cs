namespace Mint.Services
{
    /// <summary>
    /// Where a calculated motor position comes from.
    /// </summary>
    public enum MotorPositionDecidedByEnum
    {
        FitCurve,
        NeutralPosition,
        NamedPosition
    }
}
