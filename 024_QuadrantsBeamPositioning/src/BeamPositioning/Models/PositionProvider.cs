/*
 * Enumerates the kinds of source that can supply beam positions.
 */
namespace BeamPositioning.Models
{
    public enum PositionProvider
    {
        None,
        Unspecified,
        Quadrants_V0,
        Quadrants,
        Spinnaker,
        Camera,
        Dummy,
        DummyFixed
    }
}
