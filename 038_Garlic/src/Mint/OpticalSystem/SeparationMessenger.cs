/*
 * Holds one messenger of a separation device: an index, a title and the message points that pick
 * an image by interaction and wavelength. Each change raises PropertyChanged.
 * ParentSeparationDevice links back to the owning device and is set by SeparationDevice when the
 * messenger is added to its Messengers.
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
    /// Tells the user, with a titled image, what to do by hand in a separation device for the
    /// wavelength ranges and interactions of its points.
    /// </summary>
    [DataContract]
    public class SeparationMessenger : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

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

        [DataMember]
        public string Title
        {
            get => _title;
            set
            {
                if (string.Equals(_title, value, StringComparison.Ordinal)) return;
                _title = value;
                OnPropertyChanged();
            }
        }
        private string _title = "";

        [DataMember]
        public FullyObservableCollection<SeparationCurveMessagePoint> Points { get; private set; } = new FullyObservableCollection<SeparationCurveMessagePoint>();

        /// <summary>
        /// Set by the owning device's collection handler; JsonIgnore keeps this back link out of
        /// the serialized data, so serializing never goes from child to parent and back.
        /// </summary>
        [JsonIgnore]
        public SeparationDevice ParentSeparationDevice
        {
            get => _parentSeparationDevice;
            set
            {
                // Reassigning the same device raises nothing.
                if (ReferenceEquals(_parentSeparationDevice, value)) return;
                _parentSeparationDevice = value;
                OnPropertyChanged();
            }
        }
        private SeparationDevice _parentSeparationDevice;
    }
}
