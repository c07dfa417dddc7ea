/*
 * Adapts one channel of a QuadrantBoard to the beam position provider interface. Trigger settings
 * pass straight through to the board's registers, with fallbacks when a read fails. Each position
 * comes from batch-averaged voltages. X and Y are divided by the raw intensity, the intensity is
 * rescaled, and multipliers to micrometres are attached based on PositionerSizeInMm.
 */
using System;
using BeamPositioning.Models;

namespace QuadrantsBeamPositioning.Detectors.Quadrants
{
    public class QuadrantPositionProvider : IBeamPositionProvider
    {
        private QuadrantBoard QuadrantBoard { get; }

        private int QuadrantId { get; }

        public bool UseInternalTrigger //		nastavit interní/externi trigger
        {
            get
            {
                bool? retValue = QuadrantBoard.GetIsTriggerInternal();
                // A failed read is reported as internal trigger.
                return retValue ?? true;
            }
            set => QuadrantBoard.SetTriggerSource(value);
        }

        public double ExternalTriggerDelay
        {
            get
            {
                var retVal = QuadrantBoard.GetExternalTriggerDelay();
                // NaN signals that the delay could not be read.
                return retVal ?? double.NaN;
            }
            set => QuadrantBoard.SetExternalTriggerDelay((float)value);
        }

        double ConvertPositionToUm(double position)
        {
            // With the default 10 mm size, a position of 1 maps to 10 × 1000 × 0.5 = 5000 µm.
            return PositionerSizeInMm * 1000 * (position / 2);
        }

        public double PositionerSizeInMm { get; set; } = 10;

        public QuadrantPositionProvider(QuadrantBoard quadrantBoard, int quadrantId)
        {
            QuadrantBoard = quadrantBoard;
            // Only 0 and 1 are accepted, matching the channel range of TryReadVoltages.
            if (quadrantId < 0 || quadrantId > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(quadrantId));
            }
            QuadrantId = quadrantId;
        }

        public BeamPosition GetBeamPosition(bool forceUpdate = false)
        {
            // A null board or a failed read both give a null position.
            var position = QuadrantBoard?.TryReadVoltages(QuadrantId, QuadrantBoard.VoltagesKind.BatchAveraged);

            if (position == null)
            {
                return null;
            }

            // X and Y are divided by the raw third value before that value is rescaled, so this
            // order must stay. For example, raw X 0.2 with raw intensity 2 gives X 0.1 and then
            // intensity 0.2.
            position.X /= position.Intensity;
            position.Y /= position.Intensity;
            position.Intensity = Math.Abs(position.Intensity / 10);
            // With the default 10 mm, both multipliers are 5000.
            position.XPositionToUmMultiplier = PositionerSizeInMm * 1000d / 2d;
            position.YPositionToUmMultiplier = PositionerSizeInMm * 1000d / 2d;
            return position;
        }

        public bool CheckConnection()
        {
            // The board counts as connected when its hardware version register can be read.
            var version = QuadrantBoard?.GetHardwareVersion();
            return version != null;
        }
    }
}
