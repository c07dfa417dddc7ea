/*
 * Holds the settings for each beam in a Beams list, which starts empty rather than null so entries
 * can be added directly.
 */
using BeamPositioning.Models;
using System.Collections.Generic;

namespace QuadrantsBeamPositioning.Tests.Models
{
    public class TestStabilizationSystemSettings
    {
        public List<StabilizationSystemSettings> Beams { get; set; } = new List<StabilizationSystemSettings>();
    }
}
