using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using MemBus;
using MemBus.Configurators;
using Mint.Configuration;
using Newtonsoft.Json;
using Utils;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// The optical devices of a system with their interactions, one of the configurations a
    /// ConfigurationManager keeps. Devices is the same list as OpticalDevices.
    /// </summary>
    [DataContract]
    public class OpticalDevicesConfiguration : IConfigurationManagerClient<OpticalDevicesConfiguration>, INotifyPropertyChanged
    {
        private readonly IBus _changedBus = BusSetup.StartWith<Conservative>().Construct();
        private readonly ConfigurationChangeObserver _changeObserver;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public OpticalDevicesConfiguration()
        {
            _changeObserver = new ConfigurationChangeObserver(this, () => _changedBus.Publish(this));
        }

        [DataMember]
        public string GUID
        {
            get => _guid;
            set
            {
                if (string.Equals(_guid, value, StringComparison.Ordinal)) return;
                _guid = value;
                OnPropertyChanged();
            }
        }
        private string _guid = Guid.NewGuid().ToString();

        [DataMember]
        public string Name
        {
            get => _name;
            set
            {
                if (string.Equals(_name, value, StringComparison.Ordinal)) return;
                _name = value;
                OnPropertyChanged();
            }
        }
        private string _name = "Untitled";

        /// <summary>
        /// Name of the pump laser preset this configuration needs; blank when none is required.
        /// </summary>
        [DataMember]
        public string RequiredPumpConfiguration
        {
            get => _requiredPumpConfiguration;
            set
            {
                if (string.Equals(_requiredPumpConfiguration, value, StringComparison.Ordinal)) return;
                _requiredPumpConfiguration = value;
                OnPropertyChanged();
            }
        }
        private string _requiredPumpConfiguration = "";

        [DataMember]
        public FullyObservableCollection<OpticalDevice> OpticalDevices { get; private set; } = new FullyObservableCollection<OpticalDevice>();

        /// <summary>
        /// OpticalDevices under another name; setting it replaces the devices in that list.
        /// </summary>
        [JsonIgnore]
        public FullyObservableCollection<OpticalDevice> Devices
        {
            get => OpticalDevices;
            set
            {
                if (ReferenceEquals(value, OpticalDevices)) return;
                var devices = value?.ToList() ?? new List<OpticalDevice>();
                OpticalDevices.Clear();
                foreach (OpticalDevice device in devices)
                {
                    OpticalDevices.Add(device);
                }
            }
        }

        [JsonIgnore]
        public IEnumerable<Interaction> AllInteractions => OpticalDevices.SelectMany(d => d.Interactions);

        /// <summary>
        /// Adds the interaction to the device its Type names (one part per device up to it),
        /// creating that device when missing.
        /// </summary>
        public void AddInteraction(Interaction interaction)
        {
            int deviceIndex = interaction.Type.SplitFullInteraction().Count - 1;
            OpticalDevice device = OpticalDevices.FirstOrDefault(d => d.Index == deviceIndex);
            if (device != null)
            {
                device.Interactions.Add(interaction);
                return;
            }
            device = new OpticalDevice() { Index = deviceIndex, Title = "Optical device " + deviceIndex };
            device.Interactions.Add(interaction);
            OpticalDevices.Add(device);
        }

        [JsonIgnore]
        public Func<int, string> GetMotorNameFunc { get; set; }

        /// <summary>
        /// Rewrites the motor titles of all motor curves through GetMotorNameFunc.
        /// </summary>
        public void UpdateMotorNames()
        {
            if (GetMotorNameFunc == null)
            {
                return;
            }
            foreach (Interaction interaction in AllInteractions)
            {
                foreach (MotorPositionCurve curve in interaction.MotorPositionCurves.Concat(interaction.ParametricMotorPositionCurves))
                {
                    curve.MotorTitle = GetMotorNameFunc(curve.MotorIndex);
                }
            }
        }

        /// <summary>
        /// Publishes this configuration whenever anything it stores changes.
        /// </summary>
        [JsonIgnore]
        public ISubscriber Changed => _changedBus;

        public string CalculateHash()
        {
            return JsonSerializationHelpers.CalculateHashUsingJsonSerializer(this);
        }

        public OpticalDevicesConfiguration DeepClone()
        {
            return JsonSerializationHelpers.DeepCloneUsingJsonSerialization(this);
        }
    }
}
