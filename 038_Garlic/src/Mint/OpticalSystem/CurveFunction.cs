namespace Mint.OpticalSystem
{
    /// <summary>
    /// Interpolation used for curves. A point's function decides how the segment that ends at
    /// that point is filled.
    /// </summary>
    public enum CurveFunction
    {
        /// <summary>
        /// Step: the previous point's output holds up to this point, where this point's output
        /// begins.
        /// </summary>
        None,
        Linear,
        /// <summary>
        /// Natural cubic spline through the run of consecutive spline points and the point before
        /// the run.
        /// </summary>
        Spline,
        /// <summary>
        /// Step that happens right of this point: the previous point's output holds up to and
        /// including this point.
        /// </summary>
        RightStep,
        /// <summary>
        /// Smooth (3t² - 2t³) transition from the previous point's output to this point's output.
        /// </summary>
        SmoothStep,
        /// <summary>
        /// Least-squares cubic fitted to the run of consecutive spline-fit points and the point
        /// before the run; it need not pass through the points.
        /// </summary>
        SplineFit
    }
}
