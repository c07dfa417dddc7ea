/*
 * Holds the fallback position of one motor of an optical device. The motor is MotorIndex, and the
 * position is either a numeric Position or a NamedPosition text. Every real change raises
 * PropertyChanged so that bound views and observers stay current. Changing NamedPosition also
 * announces UseNamedPositionToResolveValue, because that flag is derived from it.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// Position a motor of an optical device takes when the chosen interaction does not drive it:
    /// Position in units, or the motor's named position called NamedPosition (in steps) when one
    /// is given.
    /// </summary>
    [DataContract]
    public class NeutralMotorPosition : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [DataMember]
        public int MotorIndex
        {
            get => _motorIndex;
            set
            {
                if (_motorIndex == value) return;
                _motorIndex = value;
                OnPropertyChanged();
            }
        }
        private int _motorIndex;

        [DataMember]
        public double Position
        {
            get => _position;
            set
            {
                // This is plain == on doubles, so assigning NaN raises PropertyChanged every time,
                // because NaN never equals itself.
                if (_position == value) return;
                _position = value;
                OnPropertyChanged();
            }
        }
        private double _position;

        [DataMember]
        public string NamedPosition
        {
            get => _namedPosition;
            set
            {
                if (string.Equals(_namedPosition, value, StringComparison.Ordinal)) return;
                _namedPosition = value;
                OnPropertyChanged();
                // The flag has no setter of its own, so its change is raised here; for example,
                // going from a blank name to a real one flips it from false to true.
                OnPropertyChanged(nameof(UseNamedPositionToResolveValue));
            }
        }
        private string _namedPosition = "";

        [JsonIgnore]
        public bool UseNamedPositionToResolveValue => !string.IsNullOrWhiteSpace(NamedPosition);
    }
}
