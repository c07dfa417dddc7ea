// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: the motors. Targets start a move of the simulated motor; a setting changes the
// motor's configuration, which is saved back to the Settings folder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Mint.Abstractions;
using Mint.Services;

namespace DeviceServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class MotorsService : IMotorsService
    {
        private readonly DeviceState device;

        public MotorsService(DeviceState device)
        {
            this.device = device;
        }

        public MotorsData GetAllProperties()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                    return new MotorsData { Motors = device.Motors.Select(d => d.GetData()).ToList() };
            });
        }

        public string GetMotorTitle(int index)
        {
            return Read(index, d => d.Configuration.Title);
        }

        public bool GetMotorIsMoving(int index)
        {
            return Read(index, d => d.IsMoving);
        }

        public bool GetMotorIsHoming(int index)
        {
            return Read(index, d => d.IsHoming);
        }

        public int GetMotorMaximalPosition(int index)
        {
            return Read(index, d => d.Configuration.MaximalPosition);
        }

        public MotorHomingProcedureResult GetMotorLastHomingResult(int index)
        {
            return Read(index, d => d.LastHomingResult);
        }

        public void SetTargetPosition(int index, int position)
        {
            Command(index, d => d.MoveTo(position));
        }

        public void SetTargetPositionRelative(int index, int difference)
        {
            Command(index, d => d.MoveTo(d.Target + difference));
        }

        public void SetTargetPositionInUnits(int index, double position)
        {
            Command(index, d => d.MoveTo(d.ToSteps(position)));
        }

        public void SetTargetPositionInSuperUnits(int index, double position)
        {
            Command(index, d => d.MoveTo(d.SuperUnitsToSteps(position)));
        }

        public void SetMotorIsFrozen(int index, bool isFrozen)
        {
            Command(index, d => d.IsFrozen = isFrozen);
        }

        public void StartMotorHoming(int index)
        {
            Command(index, d => d.StartHoming());
        }

        public void StopMotorHoming(int index)
        {
            Command(index, d =>
            {
                if (d.IsHoming)
                    d.Stop();
            });
        }

        public void StopMotor(int index)
        {
            Command(index, d => d.Stop());
        }

        public void SetMotorTitle(int index, string title)
        {
            Change(index, d => d.Configuration.Title = title ?? "");
        }

        public void SetMotorLongTitle(int index, string longTitle)
        {
            Change(index, d => d.Configuration.LongTitle = longTitle ?? "");
        }

        public void SetMotorRequiredAccessLevel(int index, int accessLevel)
        {
            Change(index, d => d.Configuration.RequiredAccessLevel = accessLevel);
        }

        public void SetMotorResetUponLaunch(int index, bool reset)
        {
            Change(index, d => d.Configuration.ResetMotorOnLaunch = reset);
        }

        public void SetForbiddenRangesGeneratorMargin(int index, double margin)
        {
            Change(index, d => d.Configuration.ForbiddenRangesGeneratorMargin = margin);
        }

        public void SetMotorZeroOffset(int index, int zeroOffset)
        {
            Change(index, d => d.Configuration.ZeroOffset = zeroOffset);
        }

        public void SetMotorMaximalPosition(int index, int maximalPosition)
        {
            Change(index, d => d.Configuration.MaximalPosition = maximalPosition);
        }

        public void SetMotorUnitName(int index, string unitName)
        {
            Change(index, d => d.Configuration.UnitName = unitName ?? "");
        }

        public void SetMotorBacklashCompensationSize(int index, int size)
        {
            Change(index, d => d.Configuration.BacklashCompensationSize = size);
        }

        public void SetMotorUseTwoSidedBacklashCompensation(int index, bool useTwoSided)
        {
            Change(index, d => d.Configuration.UseTwoSidedBacklashCompensation = useTwoSided);
        }

        public void SetMotorAffix(int index, double affix)
        {
            Change(index, d => d.Configuration.Affix = affix);
        }

        public void SetMotorFactor(int index, double factor)
        {
            Change(index, d => d.Configuration.Factor = factor);
        }

        public void SetMotorMinimalVelocity(int index, int velocity)
        {
            Change(index, d => d.Configuration.MinimalVelocity = velocity);
        }

        public void SetMotorMaximalVelocity(int index, int velocity)
        {
            Change(index, d => d.Configuration.MaximalVelocity = velocity);
        }

        public void SetMotorAcceleration(int index, int acceleration)
        {
            Change(index, d => d.Configuration.Acceleration = acceleration);
        }

        public void SetMotorCurrent(int index, int current)
        {
            Change(index, d => d.Configuration.Current = current);
        }

        public void SetMotorReverseDirection(int index, bool reverse)
        {
            Change(index, d => d.Configuration.ReverseDirection = reverse);
        }

        public void SetMotorSuperUnitsParameters(int index, MotorSuperUnits parameters)
        {
            Change(index, d => d.Configuration.SuperUnitsCalculator.TransferParameters(parameters));
        }

        public void OverwriteNamedMotorPositions(int index, NamedMotorPositionData positions)
        {
            Change(index, d => d.Configuration.NamedPositions = positions?.ToList() ?? new List<NamedMotorPosition>());
        }

        /// <summary>
        /// While a motor stands in an enabled forbidden range, the shutters that close on
        /// forbidden ranges are held closed.
        /// </summary>
        public void OverwriteForbiddenMotorPositionRanges(int index, ForbiddenMotorPositionRangeData ranges)
        {
            Change(index, d => d.Configuration.ForbiddenRanges = ranges?.ToList() ?? new List<ForbiddenMotorPositionRange>());
        }

        private T Read<T>(int index, Func<SimulatedMotor, T> read)
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                    return read(device.FindMotor(index));
            });
        }

        private void Command(int index, Action<SimulatedMotor> command)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                    command(device.FindMotor(index));
            });
        }

        private void Change(int index, Action<SimulatedMotor> change)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    change(device.FindMotor(index));
                    device.SaveHardware();
                    device.UpdateShutters();
                }
            });
        }
    }
}
