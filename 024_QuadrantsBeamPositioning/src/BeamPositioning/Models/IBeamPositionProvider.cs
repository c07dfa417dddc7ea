/*
 * Declares a beam-position source with an optional forced refresh, trigger settings and a
 * connection check.
 */
namespace BeamPositioning.Models
{
    public interface IBeamPositionProvider
    {
        BeamPosition GetBeamPosition(bool forceUpdate = false);
        bool UseInternalTrigger { get; set; }
        double ExternalTriggerDelay { get; set; }
        bool CheckConnection();
    }
}
