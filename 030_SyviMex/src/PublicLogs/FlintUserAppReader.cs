/*
 * Flint User App variant of the comma-separated state-log reader; only AppName differs.
 */
namespace SyviMex.PublicLogs
{
    internal class FlintUserAppReader : FlintUserOrPharosUserAppReader
    {
        public override string AppName => "Flint User App";
    }
}
