/*
 * Describes one preset stored on a laser as a serializable object that announces changes to bound
 * listeners: its name, output parameters, position in the preset list and whether it is active.
 * Every setter follows the same pattern: it compares against the stored value and returns if they
 * are equal. Otherwise it stores the value and raises PropertyChanged with the property's name,
 * which CallerMemberName supplies. The DataMember properties are what a data contract serializer
 * reads and writes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace BasicLaserInterface
{
    [DataContract]
    public class GeneralPreset : INotifyPropertyChanged
    {
        //Members
        private string fName;
        private double fPower;
        private double fRepetitionRate;
        private int fPpDivider;
        private double fPulseEnergyMicroJoules;
        private double fAttenuatorPercentage;
        private int fPresetIndex;
        private bool fIsCurrentlyActive;


        //Set up the INotifyPropertyChanged interface
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The parameterless constructor leaves every field at its default: a null name, zero
        /// numbers, index zero and not active.
        /// </summary>
        public GeneralPreset()
        {

        }

        #region Properties
        [DataMember]
        public string Name
        {
            get => fName;
            set
            {
                // The static String.Equals with ordinal comparison treats two nulls as equal and
                // null versus any string as different. It is case-sensitive, so renaming "a" to
                // "A" counts as a change.
                if (String.Equals(fName, value, StringComparison.Ordinal))
                    return;
                fName = value;
                OnPropertyChanged();
            }
        }

        [DataMember]
        public double Power
        {
            get => fPower;
            set
            {
                // Equality on doubles is exact, and a NaN never equals the stored NaN, so
                // assigning NaN raises the event on every assignment.
                if (fPower == value)
                    return;
                fPower = value;
                OnPropertyChanged();
            }
        }
        [DataMember]
        public double RepetitionRate
        {
            get => fRepetitionRate;
            set
            {
                if (fRepetitionRate == value)
                    return;
                fRepetitionRate = value;
                OnPropertyChanged();
            }
        }
        [DataMember]
        public int PPDivider
        {
            get => fPpDivider;
            set
            {
                if (fPpDivider == value)
                    return;
                fPpDivider = value;
                OnPropertyChanged();
            }
        }
        [DataMember]
        public double PulseEnergyMicroJoules
        {
            get => fPulseEnergyMicroJoules;
            set
            {
                if (fPulseEnergyMicroJoules == value)
                    return;
                fPulseEnergyMicroJoules = value;
                OnPropertyChanged();
            }
        }
        [DataMember]
        public double AttenuatorPercentage
        {
            get => fAttenuatorPercentage;
            set
            {
                if (fAttenuatorPercentage == value)
                    return;
                fAttenuatorPercentage = value;
                OnPropertyChanged();
            }
        }
        [DataMember]
        public int PresetIndex
        {
            get => fPresetIndex;
            set
            {
                // A freshly created preset already reports index zero, so a zero here does not by
                // itself show that an index was assigned.
                if (fPresetIndex == value)
                    return;
                fPresetIndex = value;
                OnPropertyChanged();
            }
        }
        [DataMember]
        public bool IsCurrentlyActive
        {
            get => fIsCurrentlyActive;
            set
            {
                if (fIsCurrentlyActive == value)
                    return;
                fIsCurrentlyActive = value;
                OnPropertyChanged();
            }
        }
        #endregion
    }
}
