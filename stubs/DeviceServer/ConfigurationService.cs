// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: the stored optical, separation and sensing configurations, one of each kind
// active, saved back to the Settings folder on every change; and the images the separation
// messengers show, kept in the Configuration/Images folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Mint.Configuration;
using Mint.OpticalSystem;
using Mint.Services;
using Newtonsoft.Json;

namespace DeviceServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ConfigurationService<T> : IConfigurationSystemService where T : class, IConfigurationManagerClient<T>
    {
        protected readonly DeviceState Device;
        private readonly Func<DeviceState, ConfigurationStore<T>> store;

        public ConfigurationService(DeviceState device, Func<DeviceState, ConfigurationStore<T>> store)
        {
            Device = device;
            this.store = store;
        }

        private ConfigurationStore<T> Store => store(Device);

        /// <summary>
        /// Returns the hash of the configuration now active.
        /// </summary>
        public string OverwriteActiveConfiguration(Stream stream)
        {
            return Operation.Run(() =>
            {
                var configuration = ConfigurationStore<T>.Parse(stream);
                lock (Device.Sync)
                {
                    Store.ReplaceActive(configuration);
                    Changed();
                    return configuration.CalculateHash();
                }
            });
        }

        public void SetActiveConfiguration(string guid)
        {
            Operation.Run(() =>
            {
                lock (Device.Sync)
                {
                    Store.SetActive(guid);
                    Changed();
                }
            });
        }

        public bool DeleteConfiguration(string guid)
        {
            return Operation.Run(() =>
            {
                lock (Device.Sync)
                {
                    var deleted = Store.Delete(DeleteRequest.Parameter(guid));
                    Changed();
                    return deleted;
                }
            });
        }

        public void AddNewConfiguration(Stream stream)
        {
            Operation.Run(() =>
            {
                var configuration = ConfigurationStore<T>.Parse(stream);
                lock (Device.Sync)
                {
                    Store.Put(configuration);
                    Changed();
                }
            });
        }

        public string CloneConfiguration(string guidOfCOnfigurationToClone)
        {
            return Operation.Run(() =>
            {
                lock (Device.Sync)
                {
                    var clone = Store.Find(guidOfCOnfigurationToClone).DeepClone();
                    clone.GUID = Guid.NewGuid().ToString();
                    clone.Name += " (copy)";
                    Store.Put(clone);
                    return clone.GUID;
                }
            });
        }

        public Stream GetActiveConfiguration()
        {
            return Operation.Run(() =>
            {
                lock (Device.Sync)
                {
                    var active = Store.Active;
                    if (active == null)
                        throw new RefusedException("No configuration is active.");
                    return Json(active);
                }
            }, () => new MemoryStream());
        }

        public string GetActiveConfigurationGUID()
        {
            return Operation.Run(() =>
            {
                lock (Device.Sync)
                    return Store.ActiveGuid;
            });
        }

        public Stream AvailableConfigurations()
        {
            return Operation.Run(() =>
            {
                lock (Device.Sync)
                    return Json(Store.Configurations);
            }, () => new MemoryStream());
        }

        public List<SimpleConfigurationInfo> AvailableConfigurationsSimple()
        {
            return Operation.Run(() =>
            {
                lock (Device.Sync)
                    return Store.Configurations.Select(d => new SimpleConfigurationInfo { Name = d.Name, GUID = d.GUID }).ToList();
            });
        }

        public string ActiveConfigurationHash()
        {
            return Operation.Run(() =>
            {
                lock (Device.Sync)
                    return Store.Active?.CalculateHash() ?? "";
            });
        }

        private static Stream Json(object content)
        {
            return GeneralInformationService.Reply(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(content)), "application/json");
        }

        /// <summary>
        /// The power feedbacks follow the active sensing configuration.
        /// </summary>
        private void Changed()
        {
            Device.UpdatePowerFeedbacks();
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class SeparationConfigurationService : ConfigurationService<SeparationDevicesConfiguration>, ISeparationConfigurationService
    {
        public SeparationConfigurationService(DeviceState device) : base(device, d => d.Separation)
        {
        }

        public string UploadImage(Stream image)
        {
            return Operation.Run(() =>
            {
                var name = "upload-" + Guid.NewGuid() + ".tmp";
                lock (Device.Sync)
                {
                    Directory.CreateDirectory(Device.ImagesFolder);
                    using (var file = File.Create(ImagePath(name)))
                        image.CopyTo(file);
                }
                return name;
            });
        }

        /// <summary>
        /// An image already stored under the new name is replaced.
        /// </summary>
        public void RenameImage(OldNameNewName names)
        {
            Operation.Run(() =>
            {
                lock (Device.Sync)
                {
                    var from = ImagePath(names.OldName);
                    if (!File.Exists(from))
                        throw new RefusedException("No image is stored as " + names.OldName + ".");
                    var to = ImagePath(names.NewName);
                    if (File.Exists(to))
                        File.Delete(to);
                    File.Move(from, to);
                }
            });
        }

        public void DeleteImage(string imageName)
        {
            Operation.Run(() =>
            {
                lock (Device.Sync)
                {
                    imageName = DeleteRequest.Parameter(imageName);
                    var path = ImagePath(imageName);
                    if (!File.Exists(path))
                        throw new RefusedException("No image is stored as " + imageName + ".");
                    File.Delete(path);
                }
            });
        }

        public List<string> GetAvailableImages()
        {
            return Operation.Run(() =>
            {
                lock (Device.Sync)
                    return Directory.Exists(Device.ImagesFolder) ? Directory.GetFiles(Device.ImagesFolder).Select(Path.GetFileName).OrderBy(d => d).ToList() : new List<string>();
            });
        }

        /// <summary>
        /// Only the file name counts, so an image never lands outside the folder.
        /// </summary>
        private string ImagePath(string name)
        {
            var fileName = Path.GetFileName(name ?? "");
            if (fileName.Length == 0)
                throw new RefusedException("No image name given.");
            return Path.Combine(Device.ImagesFolder, fileName);
        }
    }
}
