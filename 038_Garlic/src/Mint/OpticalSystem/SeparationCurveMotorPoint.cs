/*
 * Describes one motor position for a separation motor curve: a wavelength range, an interaction
 * pattern, and either a step count in Output or a NamedPosition. Each real change raises
 * PropertyChanged. UseNamedPositionToResolveValue tells readers which of Output or NamedPosition
 * to use. Matches defers to SeparationDevice.PointMatches, so motor and message points are chosen
 * by the same rule.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Mint.Abstractions.Generic;
using Newtonsoft.Json;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// A motor position for a wavelength range (Input) of the interactions InteractionType matches
    /// (blank or "*" for all): Output in steps, or the motor's named position NamedPosition when
    /// one is given.
    /// </summary>
    [DataContract]
    public class SeparationCurveMotorPoint : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [DataMember]
        public DoubleRange Input
        {
            get => _input;
            set
            {
                // Reference comparison: a new DoubleRange with equal bounds still counts as a
                // change.
                if (ReferenceEquals(_input, value)) return;
                _input = value;
                OnPropertyChanged();
            }
        }
        private DoubleRange _input = new DoubleRange(0, 0);

        [DataMember]
        public string InteractionType
        {
            get => _interactionType;
            set
            {
                if (string.Equals(_interactionType, value, StringComparison.Ordinal)) return;
                _interactionType = value;
                OnPropertyChanged();
            }
        }
        private string _interactionType = "";

        [DataMember]
        public int Output
        {
            get => _output;
            set
            {
                if (_output == value) return;
                _output = value;
                OnPropertyChanged();
            }
        }
        private int _output;

        [DataMember]
        public string NamedPosition
        {
            get => _namedPosition;
            set
            {
                if (string.Equals(_namedPosition, value, StringComparison.Ordinal)) return;
                _namedPosition = value;
                OnPropertyChanged();
                // Announces the derived flag too, because a name going from blank to set flips it.
                OnPropertyChanged(nameof(UseNamedPositionToResolveValue));
            }
        }
        private string _namedPosition = "";

        [JsonIgnore]
        public bool UseNamedPositionToResolveValue => !string.IsNullOrWhiteSpace(NamedPosition);

        /// <summary>
        /// Not marked DataMember, so selection state is not serialized.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }
        private bool _isSelected;

        internal bool Matches(string interaction, double wavelength)
        {
            // Passes the point's own range and pattern; the caller supplies the interaction and
            // wavelength to test.
            return SeparationDevice.PointMatches(Input, InteractionType, interaction, wavelength);
        }
    }
}
