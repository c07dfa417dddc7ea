/*
 * Describes where a sensor reading applies using three strings, each "*" by default, and raises
 * PropertyChanged when one of them changes so a bound view can update. Each setter compares
 * ordinally, so case matters. A setter returns early on an equal value, so assigning the same
 * string, or null over null, raises no event. WCF's data contract serializers skip field
 * initializers, so a member missing from a message stays null rather than "*".
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Mint.Sensing
{
    /// <summary>
    /// Where a sensor's reading applies: when (an interaction, "*" for any), what it measures and
    /// what it is compared with ("*" for anything).
    /// </summary>
    [DataContract]
    public class SensorLocation : INotifyPropertyChanged
    {
        private string when = "*";
        private string measure = "*";
        private string compareWith = "*";

        [DataMember]
        public string When
        {
            get { return when; }
            set { if (string.Equals(when, value, StringComparison.Ordinal)) return; when = value; OnPropertyChanged(); }
        }

        [DataMember]
        public string Measure
        {
            get { return measure; }
            set { if (string.Equals(measure, value, StringComparison.Ordinal)) return; measure = value; OnPropertyChanged(); }
        }

        [DataMember]
        public string CompareWith
        {
            get { return compareWith; }
            set { if (string.Equals(compareWith, value, StringComparison.Ordinal)) return; compareWith = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
