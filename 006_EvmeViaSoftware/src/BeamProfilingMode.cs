namespace EvmeVia.Software
{
    public enum BeamProfilingModeEnum
    {
        Iso,
        Gauss
    }

    /// <summary>
    /// Describes a profiling mode as a selectable entry.
    /// </summary>
    public class BeamProfilingMode
    {
        public BeamProfilingModeEnum Mode { get; set; }
        public string Name { get; set; }
        public bool IsSelected { get; set; }
    }
}
