/*
 * Result of deciding on an axis, where X and Y carry opposite signs.
 */
namespace QuadrantsBeamPositioning.Positioning.Helpers
{
    internal enum DecideAxisResult
    {
        /// <summary>
        /// Zero is the enum's default value, so an unset result reads as Failed.
        /// </summary>
        Failed =  0 ,
        X = 1,
        Y = -1
    }
}
