/*
 * Defines two error severity levels and numeric ids for beam-positioning faults, numbered from
 * 401.
 */
namespace QuadrantsBeamPositioning.Positioning.Helpers
{
    public enum ErrorSeverity
    {
        Mild,
        Critical
    }

    public enum ErrorIds
    {
        BeamDiameterDeviation = 401,
        PowerTooLow = 402,
        FastJumpDetected = 403,
        PositionDeviationTooLarge = 404,
        MotorPositionsOutOfRange = 405
    }
}
