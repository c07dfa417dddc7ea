/*
 * Applies a wavelength calculation result to the motors and waits for them to settle.
 * SetMotorTargetPosition writes each absolute position to the motor with the matching index, in
 * steps or in units. It then sets the configured GDD motor to the named position given by GDD
 * messages. The wait methods pass a success check and a failure check to the shared Waiter at
 * one-second resolution, together with the cancellation token. The same polling scheme serves both
 * the full calculation result and a plain X/Y motor pair.
 */
using Mint;
using Mint.OpticalSystem;
using Mint.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Garlic;
using LightComposer.Setters.OutputSetter;
using LightComposer.GlobalHelpers;

namespace LightComposer.Setters.MotorSetter
{
    public static class MotorPositionSetter
    {
        /// <summary>
        /// The throw happens whether or not the motor is found, so one non-overwrite entry aborts
        /// the loop and leaves earlier motors already retargeted.
        /// </summary>
        public static void SetMotorTargetPosition(WavelengthCalculationResult positions, LeanLocator topas, Func<WavelengthSetterConfiguration> getConfig)
        {
            foreach (var kvp in positions.MotorPositions)
            {
                var motorVM = topas.AllMotorsViewModel.Motors.
                FirstOrDefault(d => d.Motor.Index == kvp.Key);

                // Only Overwrite entries are applied; any other conflict option throws, so additive
                // entries must already be resolved into absolute positions before this call.
                if (kvp.Value.ConflictOption == PositionConflictOption.Overwrite)
                {
                    if (motorVM != null)
                    {
                        if (kvp.Value.IsPositionInSteps)
                        {
                            // The cast truncates a fractional step value, e.g. 100.7 becomes 100.
                            motorVM.Motor.TargetPosition = (int)kvp.Value.Position;
                        }
                        else
                        {
                            motorVM.Motor.TargetPositionInUnits = kvp.Value.Position;
                        }
                    }
                }
                else
                {
                    throw new NotImplementedException("additive calibration should be converted by now");
                }
            }

            // This runs after the explicit positions, so a GDD named position replaces any target
            // set above for the same motor.
            SetMotorPositionFromGddMessages(positions, topas, getConfig);
        }

        public async static Task<bool> WaitForMotorsOnTarget(WavelengthCalculationResult calcResult, CancellationToken cancel, Locator topas)
        {
            // The success check needs every listed motor at its target and idle. The failure check
            // needs only one missing motor, or one idle motor off target.
            bool success = await GlobalHelpers.Waiter.WaitTillTrueOfFailed(
                targetSuccessfull: () => CheckAllMotorsInTarget(calcResult, topas),
                targetFailed: () => CheckMotorsFailedToReachTarget(calcResult, topas), 
                resolution: TimeSpan.FromSeconds(1),
                cancel: cancel);

            return success;
        }

		/// <summary>
		/// Same wait as above, but for a single X/Y motor pair compared by raw step positions.
		/// </summary>
		public static async Task<bool> WaitForMotorsOnTarget(Mint.CommonMotorClientBase xMotor, Mint.CommonMotorClientBase yMotor, CancellationToken cancel)
		{
			return await GlobalHelpers.Waiter.WaitTillTrueOfFailed(
				targetSuccessfull: () => CheckXYMotorsInTarget(xMotor, yMotor),
				targetFailed: () => CheckXYMotorsFailedToReachTarget(xMotor, yMotor), 
				resolution: TimeSpan.FromSeconds(1), 
				cancel: cancel);
		}

		private static bool CheckXYMotorsInTarget(CommonMotorClientBase xMotor, CommonMotorClientBase yMotor)
		{
			// Requiring both motors idle keeps a motor that only passes through its target while
			// moving from counting as done.
			return xMotor.ActualPosition == xMotor.TargetPosition && yMotor.ActualPosition == yMotor.TargetPosition && !xMotor.IsMoving && !yMotor.IsMoving;
		}

		private static bool CheckXYMotorsFailedToReachTarget(CommonMotorClientBase xMotor, CommonMotorClientBase yMotor)
		{
			// This reports failure when either motor is off target and that same motor is idle.
			return (xMotor.ActualPosition != xMotor.TargetPosition && !xMotor.IsMoving) || (yMotor.ActualPosition != yMotor.TargetPosition && !yMotor.IsMoving);
		}

		/// <summary>
		/// An empty MotorPositions returns true at once. A motor that is not found returns false
		/// here but counts as a failure in CheckMotorsFailedToReachTarget, so the wait can still
		/// end.
		/// </summary>
		private static bool CheckAllMotorsInTarget(WavelengthCalculationResult target, LeanLocator topas)
        {
            foreach (var motor in target.MotorPositions)
            {
                var motorVM = topas.AllMotorsViewModel.Motors.
                FirstOrDefault(d => d.Motor.Index == motor.Key);
                var motorClient = motorVM?.Motor;

                if (motorClient == null)
                {
                    return false;
                }

                //ConvertUnitsToSteps will accept both steps and units and inr case of steps will deal with the rounding issue - topas uses floats for actual position where as are are using ints. So comparing steps directly, will fail
                bool positionMatch = motorClient.ActualPosition == (motor.Value.IsPositionInSteps ? motor.Value.Position : motorClient.ConvertUnitsToSteps(motor.Value.Position));

                if (positionMatch == false || motorClient.IsMoving == true)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true at the first missing motor, or at the first idle motor that is off target.
        /// A motor still moving is never a failure yet.
        /// </summary>
        private static bool CheckMotorsFailedToReachTarget(WavelengthCalculationResult target, LeanLocator topas)
        {
            foreach (var motor in target.MotorPositions)
            {
                var motorVM = topas.AllMotorsViewModel.Motors.
                FirstOrDefault(d => d.Motor.Index == motor.Key);
                var motorClient = motorVM?.Motor;

                if (motorClient == null)
                {
                    return true;
                }

                bool inPosition = motorClient.ActualPosition == (motor.Value.IsPositionInSteps ? motor.Value.Position : motorClient.ConvertUnitsToSteps(motor.Value.Position));
                bool notInPosition = !inPosition;
                bool notMoving = !motorClient.IsMoving;

                if (notInPosition && notMoving)
                {
                    return true;
                }
            }

            return false;
        }

        private static void SetMotorPositionFromGddMessages(WavelengthCalculationResult gDDpositions, LeanLocator topas, Func<WavelengthSetterConfiguration> getConfig)
        {
			foreach (var gddMessage in gDDpositions.Messages)
            {
                // Same index range as GetBeamPrePositionMapKey, but here every matching message is
                // applied in turn, so the last one that names a valid position sets the target.
                if (gddMessage.MessengerIndex >= CompressorCalculator.GDDMessengerMinIndex && gddMessage.MessengerIndex <= CompressorCalculator.GDDMessengerMaxIndex) 
				{
					// getConfig is called again for each motor compared, so the GDD motor index is
					// read fresh every time.
					var motorClient = topas.AllMotorsViewModel.Motors.
						FirstOrDefault(d => d.Motor.Index == getConfig().GDDMotorIndex)?.Motor;

                    //json messages should be properliy writen. Promise will come true!
                    var namedPosition = motorClient?.NamedPositions.FirstOrDefault(
                        d => string.Equals(d.Name, gddMessage.Text, StringComparison.InvariantCultureIgnoreCase) ||
                        string.Equals(d.ShortName, gddMessage.Text, StringComparison.InvariantCultureIgnoreCase));

					// When no named position matches by name or short name (case-insensitive), or
					// the GDD motor is not found, the target is left unchanged.
					if (namedPosition != null)
					{
                        // The named position is written as a step target, not in units.
                        motorClient.TargetPosition = namedPosition.Position;
                    }
                }
			}
		}
    }
}
