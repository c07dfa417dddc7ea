/*
 * Applies a wavelength calculation result to motors. Each returned motor position overwrites that
 * motor's target, in steps or in units. Messages whose messenger index falls in the GDD range pick
 * a named position for the single motor given by index.
 */
using System.Linq;
using Mint.Services;


namespace LightComposer
{
    public class MotorMover
    {
        public void SetMotorTargetPositionsFromCalculationResult(
            WavelengthCalculationResult positions,
            Garlic.IAllMotorsViewModel motors,
            int gddMotorIndex)
        {
            foreach (var kvp in positions.MotorPositions)
            {
                var motor = motors.Motors.FirstOrDefault(d => d.Motor.Index == kvp.Key);
                if (kvp.Value.ConflictOption == Mint.OpticalSystem.PositionConflictOption.Overwrite)
                {
                    // A position in steps is cast to int, which drops any fraction. A position in
                    // units is assigned as it is.
                    if (kvp.Value.IsPositionInSteps) motor.Motor.TargetPosition = (int)kvp.Value.Position;
                    else motor.Motor.TargetPositionInUnits = kvp.Value.Position;
                }
                else
                {
                    throw new System.NotImplementedException("additive calibration should be converted by now");
                }
            }
            // Both range bounds are inclusive. When several such messages match, each one assigns
            // in turn, so the last message with a matching name decides the target.
            foreach (var gddMessage in positions.Messages
                .Where(d =>
                d.MessengerIndex >= CompressorCalculator.GDDMessengerMinIndex
                && d.MessengerIndex <= CompressorCalculator.GDDMessengerMaxIndex
                ))
            {
                var gdd = motors.Motors.FirstOrDefault(d => d.Motor.Index == gddMotorIndex)?.Motor;
                if (gdd != null)
                {
                    // Names are compared without regard to case. The first match wins, and a
                    // message that matches no name leaves the target unchanged.
                    var target = gdd.NamedPositions.FirstOrDefault(d => d.Name.ToUpperInvariant() == gddMessage.Text.ToUpperInvariant());
                    if (target != null)
                    {
                        gdd.TargetPosition = target.Position;
                    }
                }
            }
        }

    }
}
