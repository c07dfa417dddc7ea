// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: the output presets, kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Mint.Services;

namespace DeviceServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class PresetsService : IPresetsService
    {
        private readonly DeviceState device;

        public PresetsService(DeviceState device)
        {
            this.device = device;
        }

        public List<PresetData> GetAll()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                    return device.Presets.ToList();
            });
        }

        /// <summary>
        /// A preset saved without a name is named after its wavelength and interaction.
        /// </summary>
        public void SaveCurrent(string name)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    if (device.Output.IsUndefined)
                        throw new RefusedException("No output is set.");
                    device.Presets.Add(new PresetData
                    {
                        GUID = Guid.NewGuid().ToString(),
                        Name = string.IsNullOrWhiteSpace(name) ? device.Output.Wavelength + " nm " + device.Output.Interaction : name,
                        Wavelength = device.Output.Wavelength,
                        Interaction = device.Output.Interaction,
                    });
                }
            });
        }

        public void SetName(PresetNameData data)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                    Find(data.GUID).Name = data.Name;
            });
        }

        public void Delete(string guid)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                    device.Presets.Remove(Find(DeleteRequest.Parameter(guid)));
            });
        }

        private PresetData Find(string guid)
        {
            var preset = device.Presets.FirstOrDefault(d => d.GUID == guid);
            if (preset == null)
                throw new RefusedException("No preset has GUID " + guid + ".");
            return preset;
        }
    }
}
