namespace Utils
{
    /// <summary>
    /// File names for one gnuplot chart, as made by GnuPlotHelper.GenerateTempFiles.
    /// </summary>
    public class GnuplotTempFiles
    {
        /// <summary>
        /// Name without folder or extension.
        /// </summary>
        public string BaseName { get; set; }

        public string DataFile { get; set; }

        public string CommandFilePLT { get; set; }

        public string PictureFilePNG { get; set; }
    }
}
