/*
 * Describes one message image for a separation messenger: a wavelength range, an interaction
 * pattern and an image reference, each raising PropertyChanged on change. Matches hands the
 * point's range and pattern to SeparationDevice.PointMatches, so the matching rule is shared with
 * motor points. ToString and FromTabulatedString convert a point to and from one tab-separated
 * line of four fields.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Mint.Abstractions.Generic;
using Utils;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// An image to show for a wavelength range (Input) of the interactions Interaction matches
    /// (blank or "*" for all).
    /// </summary>
    [DataContract]
    public class SeparationCurveMessagePoint : INotifyPropertyChanged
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
                // Compared by reference, so assigning a new DoubleRange with the same bounds still
                // raises PropertyChanged.
                if (ReferenceEquals(_input, value)) return;
                _input = value;
                OnPropertyChanged();
            }
        }
        private DoubleRange _input = new DoubleRange(0, 0);

        [DataMember]
        public string Interaction
        {
            get => _interaction;
            set
            {
                if (string.Equals(_interaction, value, StringComparison.Ordinal)) return;
                _interaction = value;
                OnPropertyChanged();
            }
        }
        private string _interaction = "";

        [DataMember]
        public string Image
        {
            get => _image;
            set
            {
                if (string.Equals(_image, value, StringComparison.Ordinal)) return;
                _image = value;
                OnPropertyChanged();
            }
        }
        private string _image = "";

        /// <summary>
        /// Not marked DataMember, so under the class's DataContract opt-in the selection state is
        /// not serialized with the point.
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
            return SeparationDevice.PointMatches(Input, Interaction, interaction, wavelength);
        }

        public override string ToString()
        {
            // This tab format is what FromTabulatedString reads.
            return Input.From + "\t" + Input.To + "\t" + Interaction + "\t" + Image;
        }

        /// <summary>
        /// Null for a line with another field count or unreadable numbers.
        /// </summary>
        public static SeparationCurveMessagePoint FromTabulatedString(string text)
        {
            // Null text is treated as blank, which splits into one field and so returns null. An
            // image text that contains a tab gives five fields and is rejected the same way.
            var fields = (text ?? "").Split('\t').ToList();
            if (fields.Count != 4)
            {
                return null;
            }
            try
            {
                // double.Parse uses the current culture, as does the number-to-text concatenation
                // in ToString, so a line reads back under the culture it was written in. A bad
                // number throws and ends in the catch below.
                return new SeparationCurveMessagePoint()
                {
                    Input = new DoubleRange(double.Parse(fields[0]), double.Parse(fields[1])),
                    Interaction = fields[2],
                    Image = fields[3]
                };
            }
            catch (Exception e)
            {
                exceptionLogger.logException(e);
                return null;
            }
        }
    }
}
