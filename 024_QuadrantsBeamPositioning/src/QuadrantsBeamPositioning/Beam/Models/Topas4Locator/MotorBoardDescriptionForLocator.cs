/*
 * Describes one motor board for the locator by its index alone.
 */
namespace QuadrantsBeamPositioning.Beam.Models.Topas4Locator
{
    internal class MotorBoardDescriptionForLocator
    {
        public int BoardIndex { get; set; }
    }
}
