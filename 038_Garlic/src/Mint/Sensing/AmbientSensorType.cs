/*
 * Ambient measurement kinds: temperature is 0 and humidity is 1.
 */
namespace Mint.Sensing
{
    public enum AmbientSensorType
    {
        Temperature,
        Humidity
    }
}
