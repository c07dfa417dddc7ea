// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: the ambient sensors of the active sensing configuration, with simulated
// readings. A Demo sensor reads 999 (temperature) or 888 (humidity); any other drifts slowly
// around room conditions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Mint.Sensing;
using Mint.Services;

namespace DeviceServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class AmbientSensorsService : IAmbientSensorsService
    {
        public const double RoomTemperature = 22.5;
        public const double RoomHumidity = 40;
        public const double DriftPeriodSeconds = 600;

        private readonly DeviceState device;

        public AmbientSensorsService(DeviceState device)
        {
            this.device = device;
        }

        public AmbientSensorsData GetState()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    var sensors = device.Sensing.Active?.AmbientSensors.ToList() ?? new List<AmbientSensorConfiguration>();
                    var now = DateTime.Now;
                    return new AmbientSensorsData
                    {
                        Sensors = sensors.Select(d =>
                        {
                            var value = Read(d, now);
                            return new AmbientSensorData
                            {
                                Index = d.Index,
                                Name = d.Name,
                                Type = d.Type,
                                RequiredAccessLevel = d.RequiredAccessLevel,
                                MeasuredValue = value,
                                IsCurrentlyActive = true,
                                IsWithinAllowedRange = value >= d.MinAllowedValue && value <= d.MaxAllowedValue,
                                CloseShuttersIfExceedsMax = d.CloseShuttersIfExceedsMax,
                            };
                        }).ToList()
                    };
                }
            });
        }

        /// <summary>
        /// Temperature within 0.5 °C and humidity within 3 % of room conditions, each sensor on
        /// its own phase of the drift.
        /// </summary>
        private static double Read(AmbientSensorConfiguration sensor, DateTime now)
        {
            var temperature = sensor.Type == AmbientSensorType.Temperature;
            if (sensor.HardwareType == AbmientSensorHardwareType.Demo)
                return temperature ? 999 : 888;
            var drift = Math.Sin(2 * Math.PI * now.TimeOfDay.TotalSeconds / DriftPeriodSeconds + sensor.Index);
            return temperature ? RoomTemperature + 0.5 * drift : RoomHumidity + 3 * drift;
        }
    }
}
