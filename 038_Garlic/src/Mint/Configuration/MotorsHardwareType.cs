/*
 * Motor hardware families with explicit codes; Invalid is 0, which is the default for an unset
 * field.
 */
namespace Mint.Configuration
{
    public enum MotorsHardwareType
    {
        Invalid = 0,
        Demo = 1,

        Topas3_V0 = 3000,

        PI_V0 = 5000,

        Harpia_V0 = 6000,
        Eth_V0 = 7000,
        Piezo_V0 = 8000,
        Mixed_V0 = 100000
    }
}
