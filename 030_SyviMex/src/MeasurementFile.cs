using System;

namespace SyviMex
{
    /// <summary>
    /// One file of a PNG or 4D folder in the archive, timed by its "HH-mm-ss" name and its day folder.
    /// </summary>
    public class MeasurementFile
    {
        public DateTime Time { get; }
        public string FilePath { get; set; }

        public MeasurementFile(DateTime time)
        {
            Time = time;
        }
    }
}
