/*
 * Holds one motor's curve in a separation device: the motor index, a display title and the points
 * that map wavelength ranges and interactions to positions. MotorTitle is stored but refreshed
 * from the index by SeparationDevicesConfiguration.UpdateMotorNames. ParentSeparationDevice is
 * filled in by SeparationDevice when the curve joins its MotorPositionCurves.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Utils;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// The positions of one motor (Index) of a separation device over wavelength ranges.
    /// </summary>
    [DataContract]
    public class SeparationMotorPositionCurve : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The motor's index.
        /// </summary>
        [DataMember]
        public int Index
        {
            get => _index;
            set
            {
                if (_index == value) return;
                _index = value;
                OnPropertyChanged();
            }
        }
        private int _index;

        /// <summary>
        /// A DataMember, so the title is serialized with the curve even though it is derived from
        /// Index.
        /// </summary>
        [DataMember]
        public string MotorTitle
        {
            get => _motorTitle;
            set
            {
                if (string.Equals(_motorTitle, value, StringComparison.Ordinal)) return;
                _motorTitle = value;
                OnPropertyChanged();
            }
        }
        private string _motorTitle = "";

        [DataMember]
        public FullyObservableCollection<SeparationCurveMotorPoint> Points { get; private set; } = new FullyObservableCollection<SeparationCurveMotorPoint>();

        /// <summary>
        /// JsonIgnore keeps the back link to the device out of the serialized data; it is set only
        /// when the curve is added to a device's collection.
        /// </summary>
        [JsonIgnore]
        public SeparationDevice ParentSeparationDevice
        {
            get => _parentSeparationDevice;
            set
            {
                if (ReferenceEquals(_parentSeparationDevice, value)) return;
                _parentSeparationDevice = value;
                OnPropertyChanged();
            }
        }
        private SeparationDevice _parentSeparationDevice;
    }
}
