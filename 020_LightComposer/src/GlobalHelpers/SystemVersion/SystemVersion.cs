/*
 * System versions; Unknown has value zero, so it is the default.
 */
namespace LightComposer.GlobalHelpers.SystemVersion
{
    public enum SystemVersion
    {
        Unknown,
        C3Pv2
    }
}
