/*
 * Declares a single-axis motor: actual versus target position, a set call that reports success as
 * a bool, safe and full range checks, limits, movement state and move events.
 */
using System;

namespace BeamPositioning.Models
{
    public interface IMotorProvider
    {
        double GetActualPosition();
        double GetTargetPosition();
        bool TrySetPosition(double position);

        bool IsPositionInSafeRange(double position);
        bool IsPositionInRange(double position);
        bool IsMotorMoving();
        bool IsMotorAvailable { get; }
        double GetMaxMotorPosition();
        double GetMinMotorPosition();
        IObservable<MotorMovedData> MotorMovedObservable { get; }
    }
}
