/*
 * Ways to choose GDD for a new wavelength; Minimal, value zero, is the default.
 */
namespace LightComposer.Preferences
{
    public enum NewWavelengthGddLogic
    {
        Minimal,
        Maximum,
        ZeroOrNearest,
        PreviousOrNearest
    }
}
