/*
 * Beam steering states; Ready is value zero, so an unset value reads as Ready.
 */
namespace LightComposer.Setters.OutputSetter.Helpers
{
    public enum BeamSteeringState
    {
        Ready,
        Passive,
        Failure,
        Off
    }
}
