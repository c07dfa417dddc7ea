namespace BeamPositioning.Models
{
    /// <summary>
    /// A camera's region of interest, from (X1, Y1) to (X2, Y2) in sensor pixels.
    /// </summary>
    public class ROIConfig
    {
        public bool IsROIEnabled { get; set; }
        public double X1 { get; set; }
        public double X2 { get; set; }
        public double Y1 { get; set; }
        public double Y2 { get; set; }
    }
}
