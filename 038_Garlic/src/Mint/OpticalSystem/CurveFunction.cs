namespace Mint.OpticalSystem
{
    /// <summary>
    /// Interpolation used for curves.
    /// </summary>
    public enum CurveFunction
    {
        None,
        Linear,
        Spline
    }
}
