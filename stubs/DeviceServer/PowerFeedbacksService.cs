// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: the power locks of the active sensing configuration. An active lock holds its
// meter's reading at the setpoint; while its PID parameters are measured it can't be active.
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Mint.Services;

namespace DeviceServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class PowerFeedbacksService : IPowerFeedbacksService
    {
        private readonly DeviceState device;

        public PowerFeedbacksService(DeviceState device)
        {
            this.device = device;
        }

        public List<PowerFeedbackData> GetState()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    return device.PowerFeedbacks.Select(d => new PowerFeedbackData
                    {
                        Index = d.Index,
                        PowerMeterIndex = d.PowerMeterIndex,
                        Setpoint = d.Setpoint,
                        HasValidSetpoint = d.HasValidSetpoint,
                        IsActive = d.IsActive,
                    }).ToList();
                }
            });
        }

        public void IsFeedbackEnabled(int index, bool enabled)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    var feedback = Find(index);
                    if (enabled && !feedback.HasValidSetpoint)
                        throw new RefusedException("Power feedback " + index + " has no setpoint.");
                    if (enabled && device.FeedbacksMeasuringPid.Contains(index))
                        throw new RefusedException("The PID parameters of power feedback " + index + " are being measured.");
                    feedback.IsActive = enabled;
                }
            });
        }

        public void Setpoint(int index, double value)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    var feedback = Find(index);
                    feedback.Setpoint = value;
                    feedback.HasValidSetpoint = !double.IsNaN(value) && !double.IsInfinity(value);
                }
            });
        }

        public void CurrentAsSetpoint(int index)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    var feedback = Find(index);
                    var meter = device.Sensing.Active.Meters.FirstOrDefault(d => d.Index == feedback.PowerMeterIndex);
                    if (meter == null)
                        throw new RefusedException("Power feedback " + index + " reads power meter " + feedback.PowerMeterIndex + ", which the device does not have.");
                    var reading = device.Read(meter);
                    if (!reading.IsValid)
                        throw new RefusedException("Power meter " + meter.Index + " has no valid reading.");
                    feedback.Setpoint = reading.Value;
                    feedback.HasValidSetpoint = true;
                }
            });
        }

        public void StartMeasuringPIDParams(int index)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    Find(index).IsActive = false;
                    device.FeedbacksMeasuringPid.Add(index);
                }
            });
        }

        public void StopMeasuringPIDParams(int index)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    Find(index);
                    device.FeedbacksMeasuringPid.Remove(index);
                }
            });
        }

        private PowerFeedbackData Find(int index)
        {
            var feedback = device.PowerFeedbacks.FirstOrDefault(d => d.Index == index);
            if (feedback == null)
                throw new RefusedException("The device has no power feedback " + index + ".");
            return feedback;
        }
    }
}
