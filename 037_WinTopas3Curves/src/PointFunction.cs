namespace WinTopas3Curves
{
    /// <summary>
    /// The values are numbered in order from zero, so reordering them changes their numbers.
    /// </summary>
    public enum PointFunction
    {
        /// <summary>
        /// No spline.
        /// </summary>
        None = 0,

        /// <summary>
        /// Linear
        /// </summary>
        Linear,

        /// <summary>
        /// Lagrange
        /// </summary>
        Lagrange,

        /// <summary>
        /// Polynomal: Number of parameters is: 4*n where n is number of breakpoints defined in Parameters
        /// </summary>
        Polynomial
    }
}
