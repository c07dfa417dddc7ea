/*
 * Pharos User App variant of the comma-separated state-log reader; only AppName differs.
 */
namespace SyviMex.PublicLogs
{
    internal class PharosUserAppReader : FlintUserOrPharosUserAppReader
    {
        public override string AppName => "Pharos User App";
    }
}
