/*
 * Laser Service App variant of the tab-separated state-log reader; only AppName differs.
 */
namespace SyviMex.PublicLogs
{
    internal class LaserServiceAppReader : LaserServiceOrCarbideUserAppReader
    {
        public override string AppName => "Laser Service App";
    }
}
