/*
 * Wraps an IAttenuatorControl for WPF data binding: transmission reads and writes pass through to
 * the device object, while residual power, the external-control flags and activation are held
 * locally. The constructor subscribes to the device's PropertyChanged and re-raises each
 * notification from this object under the same name, so bindings to ActualTransmission and
 * TargetTransmission refresh when the device reports a change. ShowExtraMenu opens a context menu
 * whose items set TargetTransmission to the device limits. Dispose removes that subscription and
 * disposes the device if it implements IDisposable.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LightComposer.Attenuator
{
    public sealed class AttenuatorViewModel : INotifyPropertyChanged, IDisposable
    { 
        private bool _disposedValue;
        public event PropertyChangedEventHandler PropertyChanged;
        public double TargetTransmission
        {
            get => Attenuator.TargetTransmission;
            set
            {
                if (TargetTransmission == value)
                {
                    return;
                }

                // A value outside the device limits is dropped, but the notification below is
                // still raised, so a bound control re-reads the getter and shows the device's
                // current target again; with limits 0 and 100, entering 150 leaves the target
                // unchanged.
                if (value >= Attenuator.MinTransmissionPercent && 
                    value <= Attenuator.MaxTransmissionPercent)
                {
                    Attenuator.TargetTransmission = value;
                }

                OnPropertyChanged();
            }
        }
        public string ResidualPower
        {
            get => _residualPower;
            set
            {
                // Ordinal comparison means only an exact character match counts as unchanged and
                // skips the notification.
                if (string.Equals(_residualPower, value, StringComparison.Ordinal))
                {
                    return; 
                }

                _residualPower = value;
                OnPropertyChanged();
            }
        }
        public double ActualTransmission => Attenuator.ActualTransmission;
        public bool IsAttenuatorAvailable 
        { 
            get { return Attenuator != null; }
        }

        public IAttenuatorControl Attenuator { get;}
        public bool IsLaserAttenuator { get; }

        public bool IsExternalAttenuatorEnabled
        {
            get => externalTransmissionControlEnabled;
            set
            {
                if (externalTransmissionControlEnabled == value)
                {
                    return;
                }

                externalTransmissionControlEnabled = value;
                OnPropertyChanged(); 
            }
        }

        public bool ExternalAnalogControlEnable
        {
            get => enableAnalogControlExternal;
            set
            {
                if (enableAnalogControlExternal == value)
                {
                    return;
                }

                enableAnalogControlExternal = value;
                OnPropertyChanged();  
            }
        }

        private bool externalTransmissionControlEnabled;
        private bool enableAnalogControlExternal;
        /// <summary>
        /// Shown until a caller assigns a reading through ResidualPower.
        /// </summary>
        private string _residualPower = "Unknown";

        public AttenuatorViewModel(IAttenuatorControl attenuator, bool isLaserAttenuator)
        {
            IsLaserAttenuator = isLaserAttenuator;
            Attenuator = attenuator; 

            Attenuator.PropertyChanged += AttenuatorOnPropertyChanged;
        }

        /// <summary>
        /// The sender is replaced by this object while the name is kept, so a device property whose
        /// name matches one here, such as ActualTransmission, refreshes bindings made to the view
        /// model.
        /// </summary>
        private void AttenuatorOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(e.PropertyName)); 
        }

        public bool IsActivated
        {
            get => isActivated;
            set
            {
                if (isActivated == value)
                {
                    return;
                }

                isActivated = value;
                OnPropertyChanged(); 
            }
        }

        private bool isActivated;

        /// <summary>
        /// CallerMemberName supplies the name of the calling property setter, so each setter raises
        /// its own name without passing a string.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// A menu at the pointer to send the attenuator to its full or its least transmission.
        /// </summary>
        public void ShowExtraMenu()
        {
            // The 0.# format shows at most one decimal, so a limit of 12.34 reads "12.3 %".
            var maximum = new MenuItem { Header = $"Maximum transmission ({Attenuator.MaxTransmissionPercent:0.#} %)" };
            // Assigning through the property rather than the device applies the range check and
            // raises the change notification.
            maximum.Click += (sender, e) => TargetTransmission = Attenuator.MaxTransmissionPercent;
            var minimum = new MenuItem { Header = $"Minimum transmission ({Attenuator.MinTransmissionPercent:0.#} %)" };
            minimum.Click += (sender, e) => TargetTransmission = Attenuator.MinTransmissionPercent;
            var menu = new ContextMenu { Placement = PlacementMode.MousePoint };
            // This item is disabled and shows the reading at the moment the menu opens, to two
            // decimals, so 42.567 shows as 42.57.
            menu.Items.Add(new MenuItem { Header = $"Actual transmission: {ActualTransmission:0.##} %", IsEnabled = false });
            menu.Items.Add(maximum);
            menu.Items.Add(minimum);
            menu.IsOpen = true;
        }

        private void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls do nothing, so the handler is not removed again and the
            // device is not disposed twice.
            if (_disposedValue) 
                return;

            if (disposing)
            {
                Attenuator.PropertyChanged -= AttenuatorOnPropertyChanged;
                (Attenuator as IDisposable)?.Dispose();
            }

            _disposedValue = true; 
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
