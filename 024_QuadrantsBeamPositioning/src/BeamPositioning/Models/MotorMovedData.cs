namespace BeamPositioning.Models
{
    /// <summary>
    /// One target change of a motor: the target it had and the one it was given.
    /// </summary>
    public class MotorMovedData
    {
        public double PreviousTargetPosition { get; set; }
        public double TargetPosition { get; set; }
    }
}
