// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: the pump laser service, on the simulated laser.
using System.Collections.Generic;
using System.ServiceModel;
using BasicLaserInterface;
using Mint.Configuration;
using Mint.Laser;
using Mint.Services;

namespace DeviceServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class LaserService : ILaserService
    {
        private readonly DeviceState device;

        public LaserService(DeviceState device)
        {
            this.device = device;
        }

        public List<GeneralPreset> GetPresets()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                    return device.Laser.GetPresets();
            });
        }

        public FullLaserState GetStatus()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                    return device.Laser.GetState();
            });
        }

        public void ExecutePreset(int index)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                    device.Laser.ExecutePreset(index);
            });
        }

        public void GoToStandby()
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                    device.Laser.GoToStandby();
            });
        }

        public void EnableOutput()
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                    device.Laser.SetOutput(true);
            });
        }

        public void DisableOutput()
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                    device.Laser.SetOutput(false);
            });
        }

        public void SetPulsePickerDivider(int value)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                    device.Laser.SetPulsePickerDivider(value);
            });
        }

        public void SetAttenuatorPercentage(double value)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                    device.Laser.SetAttenuatorPercentage(value);
            });
        }

        /// <summary>
        /// The simulated laser answers at whatever address is searched.
        /// </summary>
        public List<LaserControlConfiguration> GetLasersByIP(string customIP)
        {
            return Operation.Run(() =>
            {
                if (string.IsNullOrWhiteSpace(customIP))
                    throw new RefusedException("No address to search.");
                return new List<LaserControlConfiguration> { new LaserControlConfiguration { Address = customIP.Trim(), Type = LaserControllerType.Fake } };
            });
        }

        /// <summary>
        /// The laser configured now, as a simulated one.
        /// </summary>
        public List<LaserControlConfiguration> GetDefaultLasers()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                    return new List<LaserControlConfiguration> { new LaserControlConfiguration { Address = device.Laser.Configuration.Address, Type = LaserControllerType.Fake } };
            });
        }

        public void SetActiveLaserConfiguration(LaserControlConfiguration laser)
        {
            Operation.Run(() =>
            {
                if (laser == null)
                    throw new RefusedException("No laser configuration given.");
                lock (device.Sync)
                {
                    device.Save(ConfigurationFileNames.LaserControl, laser);
                    device.Laser.Connect(laser);
                }
            });
        }
    }
}
