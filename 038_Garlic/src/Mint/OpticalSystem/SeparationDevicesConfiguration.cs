/*
 * Holds the list of separation devices for one configuration, identified by GUID and Name, with
 * Devices as a second handle on the same list. A ConfigurationChangeObserver is created in the
 * constructor with a callback that publishes this object on a private MemBus bus, and that bus is
 * what Changed exposes. UpdateMotorNames uses the externally supplied GetMotorNameFunc to refresh
 * the title of every curve of every device. CalculateHash and DeepClone go through the JSON
 * helpers.
 */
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
    /// The separation devices of a system, one of the configurations a ConfigurationManager
    /// keeps. Devices is the same list as SeparationDevices.
    /// </summary>
    [DataContract]
    public class SeparationDevicesConfiguration : IConfigurationManagerClient<SeparationDevicesConfiguration>, INotifyPropertyChanged
    {
        /// <summary>
        /// Built with MemBus's Conservative setup; outside code reaches it only through Changed.
        /// </summary>
        private readonly IBus _changedBus = BusSetup.StartWith<Conservative>().Construct();
        private readonly ConfigurationChangeObserver _changeObserver;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public SeparationDevicesConfiguration()
        {
            // Created in the constructor because the callback captures this, which a field
            // initializer cannot reference; publishing the whole configuration lets subscribers
            // read it directly.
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
        /// <summary>
        /// Each new instance gets a fresh GUID; a deserialized value overwrites it.
        /// </summary>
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

        [DataMember]
        public FullyObservableCollection<SeparationDevice> SeparationDevices { get; private set; } = new FullyObservableCollection<SeparationDevice>();

        /// <summary>
        /// SeparationDevices under another name; setting it replaces the devices in that list.
        /// </summary>
        [JsonIgnore]
        public FullyObservableCollection<SeparationDevice> Devices
        {
            get => SeparationDevices;
            set
            {
                // Without this check, assigning the list to itself would clear it before copying.
                if (ReferenceEquals(value, SeparationDevices)) return;
                // The items are copied out before Clear, and null leaves the list empty. Listeners
                // see a clear followed by one add per device.
                var devices = value?.ToList() ?? new List<SeparationDevice>();
                SeparationDevices.Clear();
                foreach (SeparationDevice device in devices)
                {
                    SeparationDevices.Add(device);
                }
            }
        }

        [JsonIgnore]
        public IEnumerable<SeparationMotorPositionCurve> AllMotorCurves => SeparationDevices.SelectMany(d => d.MotorPositionCurves);

        [JsonIgnore]
        public Func<int, string> GetMotorNameFunc { get; set; }

        /// <summary>
        /// Rewrites the motor titles of all motor curves through GetMotorNameFunc.
        /// </summary>
        public void UpdateMotorNames()
        {
            // Without a name source the titles stay as they are.
            if (GetMotorNameFunc == null)
            {
                return;
            }
            foreach (SeparationMotorPositionCurve curve in AllMotorCurves)
            {
                // The curve's Index is the motor index passed to the name source; MotorTitle is a
                // DataMember, so the new title becomes part of the stored data.
                curve.MotorTitle = GetMotorNameFunc(curve.Index);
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

        public SeparationDevicesConfiguration DeepClone()
        {
            return JsonSerializationHelpers.DeepCloneUsingJsonSerialization(this);
        }
    }
}
