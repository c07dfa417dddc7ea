// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: one motor, which moves from its position toward its target at a fixed speed.
using System;
using Mint.Abstractions.Generic;
using Mint.Configuration;
using Mint.Services;

namespace DeviceServer
{
    public class SimulatedMotor
    {
        public const double StepsPerSecond = 20000;

        /// <summary>
        /// The motor's settings as the hardware configuration stores them; the services change
        /// them in place.
        /// </summary>
        public MotorConfiguration Configuration { get; }

        /// <summary>
        /// In steps; not whole while the motor moves.
        /// </summary>
        public double Position { get; private set; }

        public int Target { get; private set; }

        public bool IsFrozen { get; set; }

        public bool IsHoming { get; private set; }

        public MotorHomingProcedureResult LastHomingResult { get; private set; } = new MotorHomingProcedureResult();

        public SimulatedMotor(MotorConfiguration configuration)
        {
            Configuration = configuration;
        }

        public int Index => Configuration.Index;

        public string Name => "Motor " + Index + " \"" + Configuration.Title + "\"";

        public int ActualPosition => (int)Math.Round(Position);

        public bool IsMoving => Position != Target;

        public double ToUnits(double steps)
        {
            return steps / Configuration.Factor + Configuration.Affix;
        }

        public int ToSteps(double units)
        {
            var steps = Math.Round((units - Configuration.Affix) * Configuration.Factor);
            if (double.IsNaN(steps) || steps < 0 || steps > Configuration.MaximalPosition)
                throw new RefusedException($"{Name} can't go to {units} {Configuration.UnitName}: it is outside 0 to {Configuration.MaximalPosition} steps.");
            return (int)steps;
        }

        public double ToSuperUnits(double steps)
        {
            return Configuration.SuperUnitsCalculator.CalculatePositionInSuperUnits(ToUnits(steps));
        }

        public int SuperUnitsToSteps(double superUnits)
        {
            var range = new DoubleRange(Math.Min(ToUnits(0), ToUnits(Configuration.MaximalPosition)), Math.Max(ToUnits(0), ToUnits(Configuration.MaximalPosition)));
            var units = Configuration.SuperUnitsCalculator.CalculatePositionInUnits(superUnits, range);
            if (double.IsNaN(units))
                throw new RefusedException($"{Name} has no position for {superUnits} {Configuration.SuperUnitsCalculator.UnitName}.");
            return ToSteps(units);
        }

        public void MoveTo(int steps)
        {
            if (IsFrozen)
                throw new RefusedException(Name + " is frozen.");
            if (steps < 0 || steps > Configuration.MaximalPosition)
                throw new RefusedException($"{Name} can't go to {steps} steps: the range is 0 to {Configuration.MaximalPosition}.");
            Target = steps;
        }

        public void StartHoming()
        {
            if (IsFrozen)
                throw new RefusedException(Name + " is frozen.");
            IsHoming = true;
            Target = 0;
        }

        /// <summary>
        /// Stops where the motor is; a homing that is stopped is not successful.
        /// </summary>
        public void Stop()
        {
            Position = ActualPosition;
            Target = ActualPosition;
            if (IsHoming)
            {
                IsHoming = false;
                LastHomingResult = new MotorHomingProcedureResult { IsSuccessful = false };
            }
        }

        /// <summary>
        /// Moves for the given time; true when a homing has just finished.
        /// </summary>
        public bool Advance(double seconds)
        {
            var step = StepsPerSecond * seconds;
            if (Math.Abs(Target - Position) <= step)
                Position = Target;
            else
                Position += Math.Sign(Target - Position) * step;
            if (!IsHoming || IsMoving)
                return false;
            IsHoming = false;
            LastHomingResult = new MotorHomingProcedureResult { IsSuccessful = true };
            return true;
        }

        public MotorData GetData()
        {
            var data = Configuration.GetRepresentationalState();
            data.TargetPosition = Target;
            data.TargetPositionInUnits = ToUnits(Target);
            data.TargetPositionInSuperUnits = ToSuperUnits(Target);
            data.ActualPosition = ActualPosition;
            data.ActualPositionInUnits = ToUnits(Position);
            data.IsHoming = IsHoming;
            data.IsFrozen = IsFrozen;
            data.IsLeftSwitchPressed = ActualPosition <= 0;
            data.IsRightSwitchPressed = ActualPosition >= Configuration.MaximalPosition;
            return data;
        }
    }
}
