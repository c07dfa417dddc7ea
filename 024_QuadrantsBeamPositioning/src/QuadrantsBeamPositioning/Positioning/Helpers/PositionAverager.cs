/*
 * Moving average over the most recent beam readings, with the window size fixed when the instance
 * is created.
 */
using BeamPositioning.Models;
using Cyotek.Collections.Generic;

namespace QuadrantsBeamPositioning.Positioning.Helpers
{
    class PositionAverager
    {
        /// <summary>
        /// Starts with capacity 1 and overwrites the oldest reading when full.
        /// </summary>
        CircularBuffer<BeamPosition> AveraginBuffer { get; } = new CircularBuffer<BeamPosition>(1, true);
        int AveragerSamples { get; }

        internal PositionAverager(int averagerSamples)
        {
            AveragerSamples = averagerSamples;
        }

        // Averaging will cause unequal pole-to-pole time
        internal BeamPosition GetAveragedPosition(BeamPosition newPosition)
        {
            // History is cleared whenever the capacity differs from the sample count, which
            // happens on the first call unless the count is 1. Example with 3 samples and X values
            // 0.1, 0.2 and 0.6: the result has X 0.3.
            if (AveraginBuffer.Capacity != AveragerSamples)
                AveraginBuffer.Clear();

            AveraginBuffer.Capacity = AveragerSamples;
            AveraginBuffer.Put(newPosition);

            return BeamPositionHelper.AveragePosition(AveraginBuffer);
        }
    }
}
