// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: motor positions saved in memory, and the filter of motors a recall moves.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Mint.Abstractions;
using Mint.Services;

namespace DeviceServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class SavedMotorPositionsService : ISavedMotorPositionsService
    {
        private readonly DeviceState device;

        public SavedMotorPositionsService(DeviceState device)
        {
            this.device = device;
        }

        public List<SavedMotorPosition> GetAllSavedPostions()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                    return device.SavedPositions.ToList();
            });
        }

        public void AddNewSavedPosition(SavedMotorPosition position)
        {
            Operation.Run(() =>
            {
                if (string.IsNullOrWhiteSpace(position?.GUID))
                    throw new RefusedException("A saved position needs a GUID.");
                lock (device.Sync)
                {
                    device.SavedPositions.RemoveAll(d => d.GUID == position.GUID);
                    device.SavedPositions.Add(position);
                }
            });
        }

        public void AddCurrentPositionAsSaved(SmallSavedMotorPosition position)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    device.SavedPositions.Add(new SavedMotorPosition
                    {
                        GUID = Guid.NewGuid().ToString(),
                        Name = position.Name,
                        Folder = position.Folder,
                        MotorPositions = device.Motors.ToDictionary(d => d.Index, d => d.ActualPosition),
                        MotorPositionsUnits = device.Motors.ToDictionary(d => d.Index, d => d.ToUnits(d.ActualPosition)),
                    });
                }
            });
        }

        public void DeleteSavedPosition(string guid)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                    device.SavedPositions.Remove(Find(DeleteRequest.Parameter(guid)));
            });
        }

        /// <summary>
        /// While the filter is enabled only the motors it marks Move are moved. Every target is
        /// checked before any motor starts.
        /// </summary>
        public void MoveMotorsToPosition(string guid)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    var position = Find(guid);
                    var targets = position.UsePositionsInUnits
                        ? (position.MotorPositionsUnits ?? new Dictionary<int, double>()).ToDictionary(d => d.Key, d => device.FindMotor(d.Key).ToSteps(d.Value))
                        : position.MotorPositions ?? new Dictionary<int, int>();
                    var filters = device.MoveFilter.MoveMotorOrNotFilters ?? new List<MoveMotorOrNotFilter>();
                    var moved = targets.Where(d => !device.MoveFilter.IsFilterEnabled || filters.Any(f => f.Index == d.Key && f.Move)).ToList();
                    foreach (var target in moved)
                    {
                        var motor = device.FindMotor(target.Key);
                        if (motor.IsFrozen || target.Value < 0 || target.Value > motor.Configuration.MaximalPosition)
                            throw new RefusedException($"{motor.Name} can't go to {target.Value} steps.");
                    }
                    foreach (var target in moved)
                        device.FindMotor(target.Key).MoveTo(target.Value);
                }
            });
        }

        public MoveMotorFilterInfo GetMotorsToMoveOrNotFilter()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                    return device.MoveFilter;
            });
        }

        public void SetMotorsToMoveOrNotFilter(MoveMotorFilterInfo filter)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                    device.MoveFilter = filter ?? new MoveMotorFilterInfo();
            });
        }

        private SavedMotorPosition Find(string guid)
        {
            var position = device.SavedPositions.FirstOrDefault(d => d.GUID == guid);
            if (position == null)
                throw new RefusedException("No saved position has GUID " + guid + ".");
            return position;
        }
    }
}
