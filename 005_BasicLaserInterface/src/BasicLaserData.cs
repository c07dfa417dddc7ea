/*
 * Holds a snapshot of a laser's state as bindable, serializable properties. Each setter stores the
 * new value and raises PropertyChanged through OnPropertyChanged only when the value actually
 * differs, so listeners see one notification per real change. Because the class is a data
 * contract, only the properties marked DataMember are serialized, and the backing fields are
 * reached only through those getters and setters.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;//For Magic involved with INotifyPropertyChanged interface

namespace BasicLaserInterface
{
    [DataContract]
    public class BasicLaserData : INotifyPropertyChanged
    {
        //Members
        private bool fIsOutputEnabled;
        private int fPulsePickerDivider;
        private double fAttenuatorPercentage;
        private double fPower;
        private double fRepetitionRate;
        private double fPulseEnergy;
        /// <summary>
        /// A new instance starts at Disconnected, because that is the LaserStatus member with value
        /// zero.
        /// </summary>
        private LaserStatus fActualStatus;
        private int fSelectedPresetIndex;
        private double fTargetAttenuatorPercentage;


        //Set up the INotifyPropertyChanged interface
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The CallerMemberName attribute makes the compiler pass the name of the calling property,
        /// so a setter can call this with no argument and listeners receive, for example, "Power".
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call skips raising the event while no handler is attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Properties
        [DataMember]
        public bool IsOutputEnabled
        {
            get { return fIsOutputEnabled; }
            set
            {
                // Returning early on an equal value avoids a redundant change notification.
                if (fIsOutputEnabled == value)
                    return;
                fIsOutputEnabled = value;
                OnPropertyChanged();
            }
        }

        [DataMember]
        public int PulsePickerDivider
        {
            get => fPulsePickerDivider;
            set
            {
                if (fPulsePickerDivider == value)
                    return;
                fPulsePickerDivider = value;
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
        public double Power
        {
            get => fPower;
            set
            {
                // Comparison is exact, so a value that differs only by floating-point rounding
                // still counts as a change. NaN never equals itself, so assigning NaN notifies
                // every time.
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
        public double PulseEnergy
        {
            get => fPulseEnergy;
            set
            {
                if (fPulseEnergy == value)
                    return;
                fPulseEnergy = value;
                OnPropertyChanged();
            }
        }

        [DataMember]
        public LaserStatus ActualStatus
        {
            get => fActualStatus;
            set
            {
                // LaserStatus gives one value two names, Standby and StandingBy, so switching
                // between those names counts as no change and raises nothing.
                if (fActualStatus == value)
                    return;
                fActualStatus = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Index within list of currently obtained presets. Could be referenced via name, but index is more efficient
        /// </summary>
        [DataMember]
        public int SelectedPresetIndex
        {
            get => fSelectedPresetIndex;
            set
            {
                // Nothing here checks the index against a preset list, so any int, including a
                // negative one, is stored and announced.
                if (fSelectedPresetIndex == value)
                    return;
                fSelectedPresetIndex = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Power in percent which the attenuator will be set to, when the preset is executed. Technical laser property
        /// </summary>
        [DataMember]
        public double TargetAttenuatorPercentage
        {
            get => fTargetAttenuatorPercentage;
            set
            {
                if (fTargetAttenuatorPercentage == value)
                    return;
                fTargetAttenuatorPercentage = value;
                OnPropertyChanged();
            }
        }
        #endregion
    }
}
