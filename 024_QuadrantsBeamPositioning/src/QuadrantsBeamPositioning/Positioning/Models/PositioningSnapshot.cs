/*
 * One timed reading of the beam together with the commanded and the reported positions of both
 * motors; the calibration code reads the commanded ones.
 */
using BeamPositioning.Models;
using System;

namespace QuadrantsBeamPositioning.Positioning.Models
{
    public class PositioningSnapshot
    {
        public DateTime Time { get; set; }
        public BeamPosition BeamPosition { get; set; }
        public double MotorXTargetPosition { get; set; }
        public double MotorYTargetPosition { get; set; }

        public double MotorXActualPosition { get; set; }
        public double MotorYActualPosition { get; set; }
    }
}
