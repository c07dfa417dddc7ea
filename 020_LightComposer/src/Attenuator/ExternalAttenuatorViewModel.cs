/*
 * Carries the transmission requested by the external control to listeners through PropertyChanged.
 * A notification for OPAAttenuatorValue is the signal to act on. While OutputSettingIsInProgress
 * is true, such notifications are held back and replayed once, when the flag clears. A new value
 * also marks the external attenuator as connected.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LightComposer.Attenuator
{
    /// <summary>
    /// The external control of a channel's attenuator. A requested transmission that arrives while
    /// an output is being set is held and passed on once the setting has finished.
    /// </summary>
    public class ExternalAttenuatorViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// NaN means no value has arrived yet. double.Equals treats NaN as equal to NaN, so writing
        /// NaN again changes nothing.
        /// </summary>
        private double _opaAttenuatorValue = double.NaN;
        /// <summary>
        /// This flag records that a value arrived while an output was being set and still needs to
        /// be announced.
        /// </summary>
        private bool _isValueHeld;
        private bool _outputSettingIsInProgress;
        private bool _externalAttenuatorIsConnected;

        public ExternalAttenuatorViewModel(ExternalAttenuatorSettings externalAttenuatorSettings)
        {
            ExternalAttenuatorSettings = externalAttenuatorSettings;
        }

        public ExternalAttenuatorSettings ExternalAttenuatorSettings { get; }

        /// <summary>
        /// The transmission in percent asked for by the external control.
        /// </summary>
        public double OPAAttenuatorValue
        {
            get => _opaAttenuatorValue;
            set
            {
                if (_opaAttenuatorValue.Equals(value)) return;
                _opaAttenuatorValue = value;
                // Any new value shows the external side is present, even when control is disabled.
                ExternalAttenuatorIsConnected = true;
                // With control disabled, the value is stored but never announced or held, so
                // enabling control later does not replay it.
                if (!ExternalAttenuatorSettings.IsControlEnabled) return;
                if (OutputSettingIsInProgress)
                {
                    // Only the newest value survives, because the field is overwritten. For
                    // example, 30 and then 40 arriving during a setting produce one notification,
                    // for 40.
                    _isValueHeld = true;
                    return;
                }

                OnPropertyChanged();
            }
        }

        public bool ExternalAttenuatorIsConnected
        {
            get => _externalAttenuatorIsConnected;
            set
            {
                if (_externalAttenuatorIsConnected == value) return;
                _externalAttenuatorIsConnected = value;
                OnPropertyChanged();
            }
        }

        public bool OutputSettingIsInProgress
        {
            get => _outputSettingIsInProgress;
            set
            {
                if (_outputSettingIsInProgress == value) return;
                _outputSettingIsInProgress = value;
                OnPropertyChanged();
                // The held value is announced only on the change to false, after the flag's own
                // notification.
                if (!value && _isValueHeld)
                {
                    _isValueHeld = false;
                    OnPropertyChanged(nameof(OPAAttenuatorValue));
                }
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
