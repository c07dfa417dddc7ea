/*
 * Holds a device's sensing setup: power meters, power feedbacks and ambient sensors, plus GUID and
 * name, and publishes itself on a MemBus bus. Every list goes through Replace, which moves the
 * change handlers from the old list to the new one. As a result, adds, removes and item edits in
 * any list all end in PublishChanged. Item edits to MotorName are skipped, so UpdateMotorNames,
 * which writes names from GetMotorNameFunc, never triggers a publish.
 */
using MemBus;
using MemBus.Configurators;
using Mint.Configuration;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.Serialization;
using Utils;

namespace Mint.Sensing
{
    /// <summary>
    /// The power meters, power feedbacks and ambient sensors of a device. Every change of the
    /// name, of a list or of an item in a list publishes this configuration on Changed.
    /// </summary>
    [DataContract]
    public class SensingConfiguration : IConfigurationManagerClient<SensingConfiguration>
    {
        private string guid = Guid.NewGuid().ToString();
        private string name = "Default";
        private FullyObservableCollection<PowerMeterConfiguration> meters;
        private FullyObservableCollection<PowerFeedbackConfiguration> powerFeedbacks;
        private FullyObservableCollection<AmbientSensorConfiguration> ambientSensors;
        private IBus changedBus;

        public SensingConfiguration()
        {
            // Set through the properties so that Replace hooks each list; this publishes three
            // times, on a bus that has no subscribers yet.
            Meters = new FullyObservableCollection<PowerMeterConfiguration>();
            PowerFeedbacks = new FullyObservableCollection<PowerFeedbackConfiguration>();
            AmbientSensors = new FullyObservableCollection<AmbientSensorConfiguration>();
        }

        [DataMember]
        public string GUID
        {
            get { return guid; }
            set
            {
                if (string.Equals(guid, value, StringComparison.Ordinal))
                    return;
                guid = value;
                // A new GUID publishes just like any other stored change.
                PublishChanged();
            }
        }

        [DataMember]
        public string Name
        {
            get { return name; }
            set
            {
                if (string.Equals(name, value, StringComparison.Ordinal))
                    return;
                name = value;
                PublishChanged();
            }
        }

        [DataMember]
        public FullyObservableCollection<PowerMeterConfiguration> Meters
        {
            get { return meters; }
            // Replace returns the list to store after moving the handlers; for example, assigning
            // null unhooks the old list and leaves Meters null.
            set { meters = Replace(meters, value); }
        }

        [DataMember]
        public FullyObservableCollection<PowerFeedbackConfiguration> PowerFeedbacks
        {
            get { return powerFeedbacks; }
            set { powerFeedbacks = Replace(powerFeedbacks, value); }
        }

        [DataMember]
        public FullyObservableCollection<AmbientSensorConfiguration> AmbientSensors
        {
            get { return ambientSensors; }
            set { ambientSensors = Replace(ambientSensors, value); }
        }

        public Func<int, string> GetMotorNameFunc { get; set; }

        /// <summary>
        /// Sets each power feedback's MotorName from GetMotorNameFunc; without it nothing changes.
        /// Names are not stored, so this publishes nothing on Changed.
        /// </summary>
        public void UpdateMotorNames()
        {
            if (GetMotorNameFunc == null)
                return;
            // For example, a feedback with MotorIndex 3 gets the name GetMotorNameFunc(3).
            foreach (var feedback in PowerFeedbacks)
                feedback.MotorName = GetMotorNameFunc(feedback.MotorIndex);
        }

        public ISubscriber Changed => ChangedBus;

        /// <summary>
        /// Created on first use and then kept, so Changed and PublishChanged always share one bus.
        /// </summary>
        private IBus ChangedBus => changedBus ?? (changedBus = BusSetup.StartWith<Conservative>().Construct());

        /// <summary>
        /// Hash of the stored values, so two instances with equal content give the same hash.
        /// </summary>
        public string CalculateHash()
        {
            return JsonSerializationHelpers.CalculateHashUsingJsonSerializer(this);
        }

        public SensingConfiguration DeepClone()
        {
            return JsonSerializationHelpers.DeepCloneUsingJsonSerialization(this);
        }

        private FullyObservableCollection<T> Replace<T>(FullyObservableCollection<T> old, FullyObservableCollection<T> value) where T : INotifyPropertyChanged
        {
            // For the same list again, nothing is rewired and nothing is published.
            if (ReferenceEquals(old, value))
                return old;
            if (old != null)
            {
                old.CollectionChanged -= List_CollectionChanged;
                old.ItemPropertyChanged -= List_ItemPropertyChanged;
            }
            if (value != null)
            {
                value.CollectionChanged += List_CollectionChanged;
                value.ItemPropertyChanged += List_ItemPropertyChanged;
            }
            // PublishChanged runs before the caller stores the returned list in its field.
            PublishChanged();
            return value;
        }

        private void List_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // One handler serves all three lists; the sender is not examined.
            PublishChanged();
        }

        private void List_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            // MotorName is not stored, so a rename through UpdateMotorNames must not look like a
            // configuration change; any other item property publishes.
            if (e.PropertyName == nameof(PowerFeedbackConfiguration.MotorName))
                return;
            PublishChanged();
        }

        private void PublishChanged()
        {
            ChangedBus.Publish(this);
        }
    }
}
