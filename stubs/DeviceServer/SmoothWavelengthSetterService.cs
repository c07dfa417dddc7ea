// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: scanning the output wavelength from a start to an end wavelength and back. The
// motors first go to the start; then on every tick the wavelength moves on at the scan speed and
// the motors are sent to Mint's positions for it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Mint.Services;

namespace DeviceServer
{
    public class WavelengthScan
    {
        public enum StopRequest
        {
            None,
            OnStartingPosition,
            OnEndpoint
        }

        private readonly SmoothWavelengthSetterParams parameters;
        private readonly HashSet<int> motors = new HashSet<int>();
        private double distance;
        private int direction = 1;
        private int roundTrips;
        private bool isAtStart;

        public StopRequest Stop { get; set; }

        public WavelengthScan(SmoothWavelengthSetterParams parameters, WavelengthCalculationResult start)
        {
            this.parameters = parameters;
            motors.UnionWith(start.MotorPositions.Keys);
        }

        private double Length => Math.Abs(parameters.EndWavelength - parameters.StartWavelength);

        private double Wavelength => parameters.StartWavelength + Math.Sign(parameters.EndWavelength - parameters.StartWavelength) * distance;

        /// <summary>
        /// A wavelength that can't be set on the way ends the scan with a failure.
        /// </summary>
        public void Advance(DeviceState device, double seconds)
        {
            if (!isAtStart)
            {
                isAtStart = !motors.Any(d => device.FindMotor(d).IsMoving);
                return;
            }
            distance = Math.Max(0, Math.Min(Length, distance + direction * parameters.NanometersPerSeconds * seconds));
            var finished = false;
            if (direction > 0 && distance >= Length)
            {
                finished = Stop == StopRequest.OnEndpoint;
                direction = -1;
            }
            else if (direction < 0 && distance <= 0)
            {
                roundTrips++;
                finished = Stop != StopRequest.None || roundTrips >= parameters.Repeats;
                direction = 1;
            }
            var result = device.Calculate(new WavelengthDataSingleInteraction(Wavelength, parameters.Interaction), false, parameters.IgnoreSeparationConfiguration);
            try
            {
                if (!result.IsSuccess)
                    throw new RefusedException(result.Message);
                device.SetOutput(result);
                motors.UnionWith(result.MotorPositions.Keys);
            }
            catch (RefusedException e)
            {
                device.AddFailure("The wavelength scan stopped at " + Wavelength + " nm: " + e.Message);
                finished = true;
            }
            if (finished)
                device.Scan = null;
        }

        public void StopMotors(DeviceState device)
        {
            foreach (var motor in motors)
                device.FindMotor(motor).Stop();
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class SmoothWavelengthSetterService : ISmoothWavelengthSetterService
    {
        /// <summary>
        /// Segments of the scan the speed is checked on, when the caller gives no step.
        /// </summary>
        private const int SegmentsWhenNoStepGiven = 100;

        private readonly DeviceState device;

        public SmoothWavelengthSetterService(DeviceState device)
        {
            this.device = device;
        }

        /// <summary>
        /// With no repeats (0 or less) the scan is only checked, and nothing moves.
        /// </summary>
        public SmoothWavelengthSetterResult MoveFromAToB(SmoothWavelengthSetterParams parameters)
        {
            return Operation.Answer(() =>
            {
                lock (device.Sync)
                {
                    if (device.Scan != null)
                        return Failed("A wavelength scan is running.");
                    if (!(parameters.NanometersPerSeconds > 0))
                        return Failed("The scan speed must be above 0 nm/s.");
                    var maximum = CalculateMaxSpeed(parameters, out var cantSetWavelength);
                    if (cantSetWavelength)
                        return new SmoothWavelengthSetterResult { ErrorMessage = maximum.LimitingFactorErrorMessage, CantSetWavelength = true };
                    if (parameters.NanometersPerSeconds > maximum.MaxSpeed)
                        return Failed($"{parameters.NanometersPerSeconds} nm/s is above the highest speed, {maximum.MaxSpeed} nm/s: {maximum.LimitingFactorErrorMessage}");
                    if (parameters.Repeats <= 0)
                        return new SmoothWavelengthSetterResult { IsSuccess = true };
                    var start = device.Calculate(new WavelengthDataSingleInteraction(parameters.StartWavelength, parameters.Interaction), false, parameters.IgnoreSeparationConfiguration);
                    device.SetOutput(start);
                    device.Scan = new WavelengthScan(parameters, start);
                    return new SmoothWavelengthSetterResult { IsSuccess = true };
                }
            }, Failed);
        }

        public SmoothWavelengthSetterMaxSpeedCalculationResult CalculateMaxPossibleSpeedForSmoothMovementRoundTrip(SmoothWavelengthSetterCalculatorParams parameters)
        {
            return Operation.Answer(() =>
            {
                lock (device.Sync)
                    return CalculateMaxSpeed(parameters, out _);
            }, message => new SmoothWavelengthSetterMaxSpeedCalculationResult { LimitingFactorErrorMessage = message });
        }

        /// <summary>
        /// The scan is cut into segments (the caller's step, or SegmentsWhenNoStepGiven); on each
        /// segment every motor has to cover its distance at SimulatedMotor.StepsPerSecond, which
        /// bounds the wavelength speed. The slowest segment and motor give the result. A
        /// wavelength of the scan that can't be set gives speed 0 with the calculation's message.
        /// </summary>
        private SmoothWavelengthSetterMaxSpeedCalculationResult CalculateMaxSpeed(SmoothWavelengthSetterCalculatorParams parameters, out bool cantSetWavelength)
        {
            var length = Math.Abs(parameters.EndWavelength - parameters.StartWavelength);
            var step = parameters.CustomWavelengthStepSize > 0 ? parameters.CustomWavelengthStepSize : length / SegmentsWhenNoStepGiven;
            var direction = Math.Sign(parameters.EndWavelength - parameters.StartWavelength);
            var wavelengths = new List<double>();
            for (var distance = 0.0; distance < length; distance += step)
                wavelengths.Add(parameters.StartWavelength + direction * distance);
            wavelengths.Add(parameters.EndWavelength);

            var positions = new List<Dictionary<int, int>>();
            foreach (var wavelength in wavelengths)
            {
                var result = device.Calculate(new WavelengthDataSingleInteraction(wavelength, parameters.Interaction), false, parameters.IgnoreSeparationConfiguration);
                if (!result.IsSuccess)
                {
                    cantSetWavelength = true;
                    return new SmoothWavelengthSetterMaxSpeedCalculationResult { MaxSpeed = 0, LimitingFactorErrorMessage = result.Message };
                }
                positions.Add(device.TargetSteps(result));
            }

            cantSetWavelength = false;
            var maximum = new SmoothWavelengthSetterMaxSpeedCalculationResult { MaxSpeed = double.MaxValue, LimitingFactorErrorMessage = "" };
            for (var i = 1; i < wavelengths.Count; i++)
            {
                foreach (var motor in positions[i].Keys.Where(positions[i - 1].ContainsKey))
                {
                    var steps = Math.Abs(positions[i][motor] - positions[i - 1][motor]);
                    if (steps == 0)
                        continue;
                    var speed = SimulatedMotor.StepsPerSecond * Math.Abs(wavelengths[i] - wavelengths[i - 1]) / steps;
                    if (speed >= maximum.MaxSpeed)
                        continue;
                    maximum.MaxSpeed = speed;
                    maximum.LimitingFactorErrorMessage = $"{device.FindMotor(motor).Name} limits the speed between {wavelengths[i - 1]} and {wavelengths[i]} nm.";
                }
            }
            return maximum;
        }

        public void StopScanOnStartingPosition()
        {
            RequestStop(WavelengthScan.StopRequest.OnStartingPosition);
        }

        public void StopScanOnEndpoint()
        {
            RequestStop(WavelengthScan.StopRequest.OnEndpoint);
        }

        private void RequestStop(WavelengthScan.StopRequest request)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                    RunningScan().Stop = request;
            });
        }

        public void StopScanImmediately()
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    RunningScan().StopMotors(device);
                    device.Scan = null;
                }
            });
        }

        public SmoothWavelengthSetterStatus GetStatus()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                    return new SmoothWavelengthSetterStatus { IsRunning = device.Scan != null };
            });
        }

        private WavelengthScan RunningScan()
        {
            if (device.Scan == null)
                throw new RefusedException("No wavelength scan is running.");
            return device.Scan;
        }

        private static SmoothWavelengthSetterResult Failed(string message)
        {
            return new SmoothWavelengthSetterResult { ErrorMessage = message };
        }
    }
}
