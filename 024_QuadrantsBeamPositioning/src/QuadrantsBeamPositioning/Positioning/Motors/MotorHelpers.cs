/*
 * Polling helpers that wait for a motor to stop and that make relative moves within the motor's
 * safe range.
 */
using BeamPositioning.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuadrantsBeamPositioning.Positioning.Motors
{
    static class MotorHelpers
    {
        /// <summary>
        /// Waits 500 ms without watching the token, then polls every 50 ms. A stopped motor returns
        /// true even after cancellation; past the timeout it returns false; otherwise cancellation
        /// throws TaskCanceledException. Communication errors count as still moving.
        /// </summary>
        public static async Task<bool> WaitTillMotorReachedPosition(IMotorProvider motor, TimeSpan timeout, CancellationToken cancel)
        {
            var start = DateTime.UtcNow;

            // Give it a small delay to start movement.
            await Task.Delay(500);

            while (true)
            {
                try
                {
                    if (motor.IsMotorMoving() == false)
                        return true;
                }
                catch (MotorProviderCommunicationException)
                {
                    // Sometimes we might get this exception.
                    // Do not break, let the timeout check it.
                }

                if (DateTime.UtcNow - start > timeout)
                    return false;

                if (cancel.IsCancellationRequested)
                    throw new TaskCanceledException();

                await Task.Delay(50);
            }
        }

        public static async Task<bool> MoveMotorByOffset(double offset, IMotorProvider motor, CancellationToken cancel)
        {
            if (offset == 0.0)
                return true;

            // The offset is added to the target rather than the actual position, so back-to-back
            // calls add up before the motor arrives; a zero offset returns true without touching
            // the motor.
            var newPosition = motor.GetTargetPosition() + offset;
            if (!motor.IsPositionInSafeRange(newPosition))
                return false;

            motor.TrySetPosition(newPosition);
            return await WaitTillMotorReachedPosition(motor, TimeSpan.FromSeconds(5.0), cancel);
        }
    }
}
