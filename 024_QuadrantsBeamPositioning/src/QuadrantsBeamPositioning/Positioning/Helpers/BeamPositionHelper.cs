/*
 * Small transforms on BeamPosition used by the positioning code: swapping the X and Y roles of a
 * reading, subtracting a zero offset, and averaging several readings into one.
 */
using BeamPositioning.Models;
using System.Collections.Generic;
using System.Linq;

namespace QuadrantsBeamPositioning.Positioning.Helpers
{
    static class BeamPositionHelper
    {
        /// <summary>
        /// The swap happens before the offset, so xOffset applies to the value that ends up in X.
        /// Example: X 0.5 and Y 0.2, swapped, with offsets 0.1 and 0, give X 0.1 and Y 0.5. Without
        /// a swap the passed object itself is changed.
        /// </summary>
        internal static BeamPosition SwitchXYAndApplyOffset(BeamPosition position, double xOffset, double yOffset, bool switchXY)
        {
            if (position == null)
                return null;

            var newPosition = SwitchXYIfRequired(position, switchXY);
            newPosition.X = newPosition.X - xOffset;
            newPosition.Y = newPosition.Y - yOffset;

            return newPosition;
        }

        internal static BeamPosition SwitchXYIfRequired(BeamPosition position, bool switchXY)
        {
            if (position == null)
                return null;

            if (switchXY == false)
                return position;

            // A new object is built, so the caller's reading stays unchanged; position, diameter
            // and offset pairs are all swapped together.
            var newPosition = new BeamPosition()
            {
                X = position.Y,
                Y = position.X,

                Intensity = position.Intensity,
                CanMeasureDiameter = position.CanMeasureDiameter,
                DiameterX = position.DiameterY,
                DiameterY = position.DiameterX,

                OffsetX = position.OffsetY,
                OffsetY = position.OffsetX
            };

            return newPosition;
        }

        /// <summary>
        /// Null entries are skipped. Position, diameters and intensity are plain means; diameter
        /// counts as measurable only if every reading says so; offsets come from the last reading.
        /// Last throws when no non-null reading remains, and the filtered query is enumerated again
        /// for each aggregate.
        /// </summary>
        internal static BeamPosition AveragePosition(IEnumerable<BeamPosition> positions)
        {
            var nonNull = positions.Where(d => d != null);
            var X = nonNull.Select(d => d.X).Average();
            var Y = nonNull.Select(d => d.Y).Average();

            var diameterX = nonNull.Select(d => d.DiameterX).Average();
            var diameterY = nonNull.Select(d => d.DiameterY).Average();

            var canMeasureDiameter = nonNull.All(d => d.CanMeasureDiameter);

            var offsetX = nonNull.Last().OffsetX;
            var offsetY = nonNull.Last().OffsetY;
            var intensity = nonNull.Select(d => d.Intensity).Average();

            return new BeamPosition()
            {
                Intensity = intensity,
                X = X,
                Y = Y,
                OffsetX = offsetX,
                OffsetY = offsetY,

                CanMeasureDiameter = canMeasureDiameter,
                DiameterX = diameterX,
                DiameterY = diameterY
            };
        }
    }
}
