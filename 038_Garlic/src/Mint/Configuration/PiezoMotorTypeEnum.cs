/*
 * Piezo motor drive types: DirectControl is 0 and SlipStick is 1.
 */
namespace Mint.Configuration
{
    public enum PiezoMotorTypeEnum
    {
        DirectControl,
        SlipStick
    }
}
