/*
 * Lists the attenuator kinds a configuration can pick; MotorSuperUnits is the only one.
 */
namespace LightComposer.Configuration
{
    public enum AttenuatorType 
    {
        MotorSuperUnits
    }
}
