/*
 * Moves the sampling-fraction (X) motor and the output-power (Y) motor into a measurement layout
 * and later back again, and reports the outcome on the SetOutputResult it is given. The move path
 * looks up both motors by index from the wavelength setter configuration. If their named positions
 * are reversed, it swaps their roles and writes the swapped indices back. It then records Y's
 * current position and drives X to BEAM STEERING and Y to MAX. The return path must follow a move:
 * it relies on the recorded Y position and sends X to OUT.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garlic;
using LightComposer.Setters.OutputSetter;
using LightComposer.Setters.OutputSetter.Models;
using Mint;
using Mint.Abstractions;

namespace LightComposer.Setters.MotorSetter {
	public class C3Pv2MotorSetter {
		/// <summary>
		/// Y's actual position, captured by GetV2Motors just before the move;
		/// ReturnXYMotorsToInitialPosition drives Y back here, so the value is 0 until a move call
		/// has reached that point.
		/// </summary>
		private int _outputPowerMotorIndexInitialPosition;
		/// <summary>
		/// Both motor fields are reassigned by every lookup method below and read by the move and
		/// wait steps, which assume the last lookup found both motors.
		/// </summary>
		private MotorClient _samplingFractionMotor;
		private MotorClient _outputPowerMotor;

		/// <summary>
		/// Runs in three stages, and each stops early with outputResult failed: check the named
		/// positions (possibly swapping roles), look the motors up again and record Y's start, then
		/// move.
		/// </summary>
		public async Task<SetOutputResult> MoveXYMotorsToRequiredPositions(SetOutputResult outputResult, CancellationToken cancellationToken, Locator topas,
			System.Func<WavelengthSetterConfiguration> wavelengthSetterConfigurationFunc) {
			if (!CheckMotorsNamedPositions(topas, wavelengthSetterConfigurationFunc)) {
				outputResult.Fail(
					$"Could not find SamplingFractionMotor Motor at {wavelengthSetterConfigurationFunc.Invoke().SamplingFractionMotorIndex} " +
					$"or OutputPowerMotor Motor at {wavelengthSetterConfigurationFunc.Invoke().OutputPowerMotorIndex}");
				return outputResult;
			}
			// Reads the indices from configuration again, which SwapMotors may have just
			// rewritten, so the recorded start position belongs to the motor now acting as Y.
			outputResult = GetV2Motors(outputResult, topas, wavelengthSetterConfigurationFunc);
			if (outputResult.Failed) {
				return outputResult;
			}

			return await MoveXYMotorsToNamedPositions(outputResult, cancellationToken);
		}

		/// <summary>
		/// Looks both motors up from the current configuration rather than reusing the fields, but
		/// takes Y's target from the value stored by the last move call.
		/// </summary>
		public async Task<SetOutputResult> ReturnXYMotorsToInitialPosition(SetOutputResult outputResult, CancellationToken cancellationToken, Locator topas,
			System.Func<WavelengthSetterConfiguration> wavelengthSetterConfigurationFunc) {
			_samplingFractionMotor = topas.AllMotorsViewModel.Motors.FirstOrDefault(x => x.Motor.Index == wavelengthSetterConfigurationFunc.Invoke().SamplingFractionMotorIndex)?.Motor;
			_outputPowerMotor = topas.AllMotorsViewModel.Motors.FirstOrDefault(x => x.Motor.Index == wavelengthSetterConfigurationFunc.Invoke().OutputPowerMotorIndex)?.Motor;
			if (_samplingFractionMotor == null || _outputPowerMotor == null) {
				outputResult.Fail(
					$"Could not find SamplingFractionMotor Motor at {wavelengthSetterConfigurationFunc.Invoke().SamplingFractionMotorIndex} " +
					$"or OutputPowerMotor Motor at {wavelengthSetterConfigurationFunc.Invoke().OutputPowerMotorIndex}");
				return outputResult;
			}

			// X is moved to OUT only if it has that named position; without one it stays where it
			// is but is still waited on below.
			var xmmr = _samplingFractionMotor.NamedPositions.FirstOrDefault(x => string.Equals(x.ShortName, "OUT", System.StringComparison.CurrentCultureIgnoreCase));
			if (xmmr != null && _samplingFractionMotor.ActualPosition != xmmr.Position) {
				_samplingFractionMotor.TargetPosition = xmmr.Position;
			}

			// Y returns to its recorded start, not to a named position.
			if (_outputPowerMotor.ActualPosition != _outputPowerMotorIndexInitialPosition) {
				_outputPowerMotor.TargetPosition = _outputPowerMotorIndexInitialPosition;
			}

			// The result is returned once both motors have settled, and fails if either stopped off
			// target.
			if (!await MotorPositionSetter.WaitForMotorsOnTarget(_samplingFractionMotor, _outputPowerMotor, cancellationToken)) {
				outputResult.Fail("Could not return X Motor to its OUT position or Y Motor to its initial position");
			}
			return outputResult;
		}

		private SetOutputResult GetV2Motors(SetOutputResult outputResult, LeanLocator topas, 
			System.Func<WavelengthSetterConfiguration> wavelengthSetterConfigurationFunc) {
			_samplingFractionMotor = topas.AllMotorsViewModel.Motors.FirstOrDefault(x => x.Motor.Index == wavelengthSetterConfigurationFunc.Invoke().SamplingFractionMotorIndex)?.Motor;
			_outputPowerMotor = topas.AllMotorsViewModel.Motors.FirstOrDefault(x => x.Motor.Index == wavelengthSetterConfigurationFunc.Invoke().OutputPowerMotorIndex)?.Motor;
			if (_samplingFractionMotor == null || _outputPowerMotor == null) {
				outputResult.Fail(
					$"Could not find SamplingFractionMotor Motor at {wavelengthSetterConfigurationFunc.Invoke().SamplingFractionMotorIndex} " +
					$"or OutputPowerMotor Motor at {wavelengthSetterConfigurationFunc.Invoke().OutputPowerMotorIndex}");
				return outputResult;
			}

			// Captured before any target is set, so this is where Y stood before the move.
			_outputPowerMotorIndexInitialPosition = _outputPowerMotor.ActualPosition;
			return outputResult;
		}

		private async Task<SetOutputResult> MoveXYMotorsToNamedPositions(
			SetOutputResult outputResult,
			CancellationToken cancellationToken) {
			// Named positions match on ShortName, ignoring case under the current culture, so
			// "Beam Steering" matches.
			var xmp = _samplingFractionMotor.NamedPositions
				.FirstOrDefault(x => string.Equals(x.ShortName, "BEAM STEERING", System.StringComparison.CurrentCultureIgnoreCase));
			var ymp = _outputPowerMotor.NamedPositions.FirstOrDefault(x => string.Equals(x.ShortName, "MAX", System.StringComparison.CurrentCultureIgnoreCase));
			if (xmp == null || ymp == null) {
				outputResult.Fail("Could not find X Motor named position BeamSteering or Y Motor named position MAX");
				return outputResult;
			}

			// A target is written only for a motor not already in place; both motors are still
			// passed to the wait, which settles the result.
			if (_samplingFractionMotor.ActualPosition != xmp.Position) {
				_samplingFractionMotor.TargetPosition = xmp.Position;
			}

			if (_outputPowerMotor.ActualPosition != ymp.Position) {
				_outputPowerMotor.TargetPosition = ymp.Position;
			}

			if (!await MotorPositionSetter.WaitForMotorsOnTarget(_samplingFractionMotor, _outputPowerMotor, cancellationToken)) {
				outputResult.Fail("Could not move X Motor to named position BeamSteering or Y Motor to named position MAX");
			}
			return outputResult;
		}

		/// <summary>
		/// Missing motors give false, the expected layout gives true, and the reversed layout (X
		/// has MAX, Y has BEAM STEERING) leads to a role swap; any other layout gives false.
		/// </summary>
		private bool CheckMotorsNamedPositions(
			LeanLocator topas,
			System.Func<WavelengthSetterConfiguration> wavelengthSetterConfigurationFunc) {
			if (!InitializeMotors(topas, wavelengthSetterConfigurationFunc)) {
				return false;
			}

			if (CheckIfMotorsHasRequiredPositions()) {
				return true;
			}

			if (CheckIfMotorsMixedUp()) {
				return SwapMotors(topas, wavelengthSetterConfigurationFunc);
			}

			return false;
		}

		/// <summary>
		/// True when the configured indices point at each other's motor, judged by which motor
		/// carries MAX and which carries BEAM STEERING.
		/// </summary>
		private bool CheckIfMotorsMixedUp() {
			var xmp = _samplingFractionMotor.NamedPositions
				.FirstOrDefault(x => string.Equals(x.ShortName, "MAX", System.StringComparison.CurrentCultureIgnoreCase));
			var ymp = _outputPowerMotor.NamedPositions.FirstOrDefault(x =>
				string.Equals(x.ShortName, "BEAM STEERING", System.StringComparison.CurrentCultureIgnoreCase));
			return xmp != null && ymp != null;
		}

		private bool CheckIfMotorsHasRequiredPositions() {
			var xmp = _samplingFractionMotor.NamedPositions
				.FirstOrDefault(x => string.Equals(x.ShortName, "BEAM STEERING", System.StringComparison.CurrentCultureIgnoreCase));
			var ymp = _outputPowerMotor.NamedPositions.FirstOrDefault(x =>
				string.Equals(x.ShortName, "MAX", System.StringComparison.CurrentCultureIgnoreCase));
			return xmp != null && ymp != null;
		}

		private bool SwapMotors(
			LeanLocator topas,
			System.Func<WavelengthSetterConfiguration> wavelengthSetterConfigurationFunc) {
			// Example: X configured as index 3 and Y as 5 with reversed positions; swapIndex is 3,
			// X becomes motor 5, Y becomes motor 3, and the configuration is set to 5 and 3.
			var swapIndex = _samplingFractionMotor.Index;
			_samplingFractionMotor = topas.AllMotorsViewModel.Motors.FirstOrDefault(x => x.Motor.Index == _outputPowerMotor.Index)
				?.Motor;
			_outputPowerMotor = topas.AllMotorsViewModel.Motors.FirstOrDefault(x => x.Motor.Index == swapIndex)?.Motor;
			if (_samplingFractionMotor == null || _outputPowerMotor == null) {
				return false;
			}
			// Written back because GetV2Motors reads the indices again and must find the motors in
			// their swapped roles.
			wavelengthSetterConfigurationFunc.Invoke().SamplingFractionMotorIndex = _samplingFractionMotor.Index;
			wavelengthSetterConfigurationFunc.Invoke().OutputPowerMotorIndex = _outputPowerMotor.Index;

			return true;
		}

		private bool InitializeMotors(LeanLocator topas, 
			System.Func<WavelengthSetterConfiguration> wavelengthSetterConfigurationFunc) {
			_samplingFractionMotor = topas.AllMotorsViewModel.Motors.FirstOrDefault(x => x.Motor.Index == wavelengthSetterConfigurationFunc.Invoke().SamplingFractionMotorIndex)?.Motor;
			_outputPowerMotor = topas.AllMotorsViewModel.Motors.FirstOrDefault(x => x.Motor.Index == wavelengthSetterConfigurationFunc.Invoke().OutputPowerMotorIndex)?.Motor;
			if (_samplingFractionMotor == null || _outputPowerMotor == null) {
				return false;
			}

			return true;
		}
	}
}
