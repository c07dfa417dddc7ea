/*
 * Two internal device kinds, coded 1 and 2; the default value 0 matches neither.
 */
namespace Mint.Hardware.Topas3
{
    internal enum DeviceType
    {
        Topas = 1,
        Orpheus = 2
    }
}
