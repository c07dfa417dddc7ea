namespace SylaTec
{
    /// <summary>
    /// Uniform keeps one sample of each window, Smooth keeps the window's average.
    /// </summary>
    public enum DataSparsingMode
    {
        Uniform,
        Smooth
    }
}
