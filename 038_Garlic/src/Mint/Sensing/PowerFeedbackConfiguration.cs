/*
 * Describes one power feedback loop by the indexes of its power meter and motor. It also carries a
 * display MotorName that is filled in from outside and not serialized. Set stores a value and
 * raises PropertyChanged only when the value differs.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Mint.Sensing
{
    /// <summary>
    /// One power lock: it moves motor MotorIndex to keep the power read by meter PowerMeterIndex
    /// at its setpoint.
    /// </summary>
    [DataContract]
    public class PowerFeedbackConfiguration : INotifyPropertyChanged
    {
        private int index;
        private string name = "";
        private int powerMeterIndex;
        private int motorIndex;
        private string motorName = "";

        [DataMember]
        public int Index { get => index; set => Set(ref index, value); }

        [DataMember]
        public string Name { get => name; set => Set(ref name, value); }

        [DataMember]
        public int PowerMeterIndex { get => powerMeterIndex; set => Set(ref powerMeterIndex, value); }

        [DataMember]
        public int MotorIndex { get => motorIndex; set => Set(ref motorIndex, value); }

        /// <summary>
        /// Not stored; see SensingConfiguration.UpdateMotorNames.
        /// </summary>
        public string MotorName { get => motorName; set => Set(ref motorName, value); }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Default equality compares strings ordinally, so a MotorName that differs only in
            // case still counts as a change.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(propertyName);
        }
    }
}
