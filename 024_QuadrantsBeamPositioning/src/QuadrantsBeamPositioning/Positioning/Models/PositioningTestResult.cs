/*
 * One run of the positioning test: the reading at the random start, readings every 100 ms while
 * the feedback worked, the final reading, and whether the beam ended in the inner target.
 */
using System;
using System.Collections.Generic;

namespace QuadrantsBeamPositioning.Positioning.Models
{
    public class PositioningTestResult
    {
        public int Index { get; set; }
        public PositioningSnapshot Before { get; set; }
        public PositioningSnapshot After { get; set; }
        public TimeSpan TimeToReachOnTarget { get; set; }
        public List<PositioningSnapshot> Steps { get; } = new List<PositioningSnapshot>();
        public bool IsSuccess { get; set; }
    }
}
