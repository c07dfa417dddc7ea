/*
 * Carbide User App variant of the tab-separated state-log reader; only AppName differs.
 */
namespace SyviMex.PublicLogs
{
    internal class CarbideUserAppReader : LaserServiceOrCarbideUserAppReader
    {
        public override string AppName => "Carbide User App";
    }
}
