/*
 * Identifies which of the two positioning axes, X or Y, is meant.
 */
namespace QuadrantsBeamPositioning.Positioning.Helpers
{
    internal enum AxisType
    {
        X,
        Y
    }
}
