// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: the power meters of the active sensing configuration, with simulated readings
// (see DeviceState.Read).
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Mint.Sensing;
using Mint.Services;

namespace DeviceServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class PowerMetersService : IPowerMetersService
    {
        private readonly DeviceState device;

        public PowerMetersService(DeviceState device)
        {
            this.device = device;
        }

        public List<PowerMeterData> GetState()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    var meters = device.Sensing.Active?.Meters.ToList() ?? new List<PowerMeterConfiguration>();
                    return meters.Select(d =>
                    {
                        var reading = device.Read(d);
                        return new PowerMeterData
                        {
                            Index = d.Index,
                            Name = d.Name,
                            Units = d.Units,
                            RequiredAccessLevel = d.RequiredAccessLevel,
                            Purpose = d.Purpose,
                            IsReferenceOnly = d.IsReferenceOnly,
                            LastMeasured = reading,
                            LastValidMeasured = device.LastValidReadings.TryGetValue(d.Index, out var valid) ? valid : new MeasuredOutputValue(),
                        };
                    }).ToList();
                }
            });
        }
    }
}
