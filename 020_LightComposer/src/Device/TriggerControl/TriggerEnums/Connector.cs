/*
 * Names four trigger connectors; declaration order sets their integer values, so XB5 is 0.
 */
namespace LightComposer.Device.TriggerControl.TriggerEnums
{
    public enum Connector
    {
        XB5,
        XB7,
        XB9,
        XB4
    }
}
