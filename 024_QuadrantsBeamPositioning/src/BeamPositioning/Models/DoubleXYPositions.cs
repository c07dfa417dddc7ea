namespace BeamPositioning.Models
{
    /// <summary>
    /// X and Y motor positions of the first mirror, and of the second one when HasSecondMirror is
    /// set.
    /// </summary>
    public class DoubleXYPositions
    {
        public double X1 { get; set; }
        public double Y1 { get; set; }

        public double X2 { get; set; }
        public double Y2 { get; set; }

        public bool HasSecondMirror { get; set; }
    }
}
