/*
 * Describes one ambient sensor: where it is read from, what kind it is, its allowed range and
 * whether exceeding the maximum closes the shutters. Every property goes through Set, which skips
 * equal values and otherwise stores the value and raises PropertyChanged with the calling
 * property's name. As a result, a collection watching item changes sees only real edits.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Mint.Sensing
{
    /// <summary>
    /// One ambient sensor. A reading outside MinAllowedValue..MaxAllowedValue is out of range;
    /// above the maximum it closes the shutters when CloseShuttersIfExceedsMax is set.
    /// </summary>
    [DataContract]
    public class AmbientSensorConfiguration : INotifyPropertyChanged
    {
        private int index;
        private string name = "";
        private AbmientSensorHardwareType hardwareType;
        private AmbientSensorType type;
        private EthMotorBoardDigitalSensorLocation digitalSensorLocation;
        private double minAllowedValue;
        private double maxAllowedValue;
        private bool closeShuttersIfExceedsMax;
        private int requiredAccessLevel;

        [DataMember]
        public int Index { get => index; set => Set(ref index, value); }

        [DataMember]
        public string Name { get => name; set => Set(ref name, value); }

        [DataMember]
        public AbmientSensorHardwareType HardwareType { get => hardwareType; set => Set(ref hardwareType, value); }

        [DataMember]
        public AmbientSensorType Type { get => type; set => Set(ref type, value); }

        /// <summary>
        /// Which of the board's digital sensors an EthMotorBoardDigital sensor reads.
        /// </summary>
        [DataMember]
        public EthMotorBoardDigitalSensorLocation DigitalSensorLocation { get => digitalSensorLocation; set => Set(ref digitalSensorLocation, value); }

        [DataMember]
        public double MinAllowedValue { get => minAllowedValue; set => Set(ref minAllowedValue, value); }

        [DataMember]
        public double MaxAllowedValue { get => maxAllowedValue; set => Set(ref maxAllowedValue, value); }

        [DataMember]
        public bool CloseShuttersIfExceedsMax { get => closeShuttersIfExceedsMax; set => Set(ref closeShuttersIfExceedsMax, value); }

        [DataMember]
        public int RequiredAccessLevel { get => requiredAccessLevel; set => Set(ref requiredAccessLevel, value); }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Handlers run synchronously on the thread that set the property.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// CallerMemberName fills propertyName with the calling property; for example, it is Name
        /// when called from Name's setter.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // EqualityComparer<T>.Default compares strings by ordinal value and doubles with
            // Equals, under which NaN equals NaN, so setting a NaN limit again raises nothing.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(propertyName);
        }
    }
}
