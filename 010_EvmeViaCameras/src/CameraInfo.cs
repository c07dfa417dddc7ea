/*
 * Describes one camera by vendor, model, serial number and id, plus locked and virtual flags, and
 * raises PropertyChanged so bound views can follow changes. Each property setter compares the new
 * value with the stored one and returns early when they match, so the event fires only on a real
 * change. String properties compare ordinally, so changes in letter case count as changes. The
 * Type member is a plain field and raises no notification.
 */
namespace EvmeVia.Cameras
{
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using System;

    public class CameraInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Hides the backing fields in the debugger so that only the matching properties are shown.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _vendor;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _model;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _serialNumber;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _id;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isLocked;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isVirtual;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When a setter calls this with no argument, CallerMemberName supplies the setter's
        /// property name; the Vendor setter, for example, raises the event for "Vendor". If there
        /// are no subscribers, nothing is raised.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Vendor
        {
            get => _vendor;
            set
            {
                // An ordinal comparison treats "abc" and "ABC" as different, so that assignment
                // raises the event. Null compared with null counts as equal and raises nothing,
                // while null and an empty string count as different.
                if (string.Equals(_vendor, value, StringComparison.Ordinal))
                    return;

                _vendor = value;

                OnPropertyChanged();
            }
        }

        public string Model
        {
            get => _model;
            set
            {
                if (string.Equals(_model, value, StringComparison.Ordinal))
                    return;

                _model = value;
                OnPropertyChanged();
            }
        }

        public string SerialNumber
        {
            get => _serialNumber;
            set
            {
                if (string.Equals(_serialNumber, value, StringComparison.Ordinal))
                    return;

                _serialNumber = value;
                OnPropertyChanged();
            }
        }

        public string Id
        {
            get => _id;
            set
            {
                if (string.Equals(_id, value, StringComparison.Ordinal))
                    return;

                _id = value;
                OnPropertyChanged();
            }
        }

        public bool IsLocked
        {
            get => _isLocked;
            set
            {
                // Assigning the current value again leaves the field alone and raises no event.
                if (_isLocked != value)
                {
                    _isLocked = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsVirtual
        {
            get => _isVirtual;
            set
            {
                if (_isVirtual != value)
                {
                    _isVirtual = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Because this is a public field rather than a property, assigning it never raises
        /// PropertyChanged.
        /// </summary>
        public Type Type;
    }
}
