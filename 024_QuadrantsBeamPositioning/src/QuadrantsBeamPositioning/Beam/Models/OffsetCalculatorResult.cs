/*
 * Holds a wavelength, an optimization success flag and a list of positioning snapshots that starts
 * empty rather than null.
 */
using System.Collections.Generic;
using QuadrantsBeamPositioning.Positioning.Models;

namespace QuadrantsBeamPositioning.Beam.Models
{
    internal class OffsetCalculatorResult
    {
        public double Wavelength { get; set; }

        public bool IsSuccessfullOptimization { get; set; }

        public List<PositioningSnapshot> Snaps { get; set; } = new List<PositioningSnapshot>();
    }
}
