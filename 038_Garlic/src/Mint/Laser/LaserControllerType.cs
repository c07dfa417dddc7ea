/*
 * Laser controller kinds; the values are implicit, 0 through 6, and three members are Obsolete, so
 * code that uses them gets a warning.
 */
using System;

namespace Mint.Laser
{
    public enum LaserControllerType
    {
        PharosUserApp,
        Pharos2,
        Carbide,
        Fake,
        [Obsolete]
        Dummy,
        [Obsolete]
        PharosUserAppV2_9_Comp,
        [Obsolete]
        CarbideTitanV1_Comp
    }

}
