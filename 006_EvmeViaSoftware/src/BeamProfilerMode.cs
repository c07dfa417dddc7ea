/*
 * Lists the two profiling methods and wraps one as a named, selectable entry.
 */
namespace EvmeVia.Software
{
    public enum BeamProfilerModeEnum
    {
        Iso,
        Gauss
    }

    public class BeamProfilerMode
    {
        public BeamProfilerModeEnum Mode { get; set; }
        public string Name { get; set; }
        public bool IsSelected { get; set; }
    }
}
