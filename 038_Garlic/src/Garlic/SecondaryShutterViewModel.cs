/*
 * Presents one indexed shutter to a view. UpdateState copies a polled IndexedShutterState into
 * change-notifying properties. Setting IsOpen, IsClosed or StateExceptUntilNotice, or calling
 * CloseShutter, only forwards a request through the setOpenClosed delegate given at construction.
 * The displayed open state therefore changes only when a later UpdateState reports it, which keeps
 * user requests separate from observed state. The underscore-prefixed private properties hold
 * observed values and raise notifications for their public counterparts, and IsIndeterminate stays
 * true until a non-null state arrives.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Mint.Abstractions;
using PostSharp.Patterns.Xaml;
using PostSharp.Patterns.Model;
using SimpleMvvmToolkit;
using Utils;

namespace Garlic
{
    public class SecondaryShutterViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Bindable properties

        private int _Index;
        private bool _IsHidden;
        private string _ShutterName;
        private bool __IsOpen;
        private bool _IsIndeterminate;
        private bool _IsClosedForSafetyReasons;
        private bool __StateExceptUntilNotice;
        private string _ShutterTemporarilyClosedReasonsInfo;
        private IndexedShutterState _LastState;

        public int Index
        {
            get => _Index;
            set
            {
                if (_Index == value) return;
                _Index = value;
                // IsMainShutter is computed from Index, so its notification is raised together
                // with Index's own.
                OnPropertyChanged(nameof(IsMainShutter));
                OnPropertyChanged();
            }
        }

        public bool IsHidden
        {
            get => _IsHidden;
            set
            {
                if (_IsHidden == value) return;
                _IsHidden = value;
                OnPropertyChanged();
            }
        }

        public bool IsMainShutter => Index == 0;


        /// <summary>
        /// Every open or close request from this model goes through this delegate, with true
        /// meaning open and false meaning closed.
        /// </summary>
        private Action<bool> SetOpenClosed { get; }

        public string ShutterName
        {
            get => _ShutterName;

            set
            {
                if (string.Equals(_ShutterName, value, StringComparison.Ordinal)) return;
                _ShutterName = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Holds the observed open state from the last UpdateState and notifies IsOpen and IsClosed
        /// as well, because both read this value.
        /// </summary>
        private bool _IsOpen
        {
            get => __IsOpen;
            set
            {
                if (__IsOpen == value) return;
                __IsOpen = value;
                OnPropertyChanged(nameof(IsOpen));
                OnPropertyChanged(nameof(IsClosed));
                OnPropertyChanged();
            }
        }


        public bool IsIndeterminate
        {
            get => _IsIndeterminate;
            private set
            {
                if (_IsIndeterminate == value) return;
                _IsIndeterminate = value;
                OnPropertyChanged();
            }
        }


        public bool IsOpen
        {
            get => _IsOpen;
            set
            {
                // The comparison is against the observed state, so requesting the state already
                // reported sends nothing to the device.
                if (IsOpen == value) return;
                // first set, too, because querying happens ASAP
                SetShutter(value);
                
                // The bound control re-reads the getter, which still returns the last observed
                // value rather than the requested one.
                OnPropertyChanged(); // IsClosed is dependent, but not a view-hooked
                // "public" property
            }
        }


        public bool IsClosed
        {
            // This is always the inverse of the observed state.
            get => !_IsOpen;
            set
            {
                // Unlike IsOpen, this setter has no equality guard, so every set sends a request;
                // for example, setting IsClosed to true sends SetOpenClosed(false).
                SetShutter(!value); // XAML will cause loopback.
                OnPropertyChanged(); // IsOpen was the source of change, don't propagate back
                // "private" view-hooked property
            }
        }


        public bool IsClosedForSafetyReasons
        {
            get => _IsClosedForSafetyReasons;

            private set
            {
                if (_IsClosedForSafetyReasons == value) return;
                _IsClosedForSafetyReasons = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Setting this forwards the value through SetShutter as an open/closed request, and the
        /// value read back changes only when UpdateState copies the reported one.
        /// </summary>
        public bool StateExceptUntilNotice
        {
            get => _StateExceptUntilNotice;
            set
            {
                if (StateExceptUntilNotice == value) return;
                // first set, too, because querying happens ASAP
                SetShutter(value);
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Holds the observed value from the last UpdateState and also notifies the public
        /// StateExceptUntilNotice.
        /// </summary>
        private bool _StateExceptUntilNotice
        {
            get => __StateExceptUntilNotice;
            set
            {
                if (__StateExceptUntilNotice == value) return;
                __StateExceptUntilNotice = value;
                OnPropertyChanged(nameof(StateExceptUntilNotice));
                OnPropertyChanged();
            }
        }


        public string ShutterTemporarilyClosedReasonsInfo
        {
            get => _ShutterTemporarilyClosedReasonsInfo;
            private set
            {
                if (string.Equals(_ShutterTemporarilyClosedReasonsInfo, value, StringComparison.Ordinal)) return;
                _ShutterTemporarilyClosedReasonsInfo = value;
                OnPropertyChanged();
            }
        }


        public bool IsPlural { get; }


        #endregion

        #region Constuctor

        /// <summary>
        /// The name placeholder and IsIndeterminate remain until the first non-null UpdateState
        /// arrives. LastState starts as a state that carries only the index, so GetState never
        /// returns null.
        /// </summary>
        public SecondaryShutterViewModel(int index, Action<bool> setOpenClosed) : base()
        {
            ShutterName = "UnTitled";
            IsIndeterminate = true;
            Index = index;
            SetOpenClosed = setOpenClosed;
            LastState = new IndexedShutterState { Index = index };
            PostSharpCommandBinder.BindCommands(this);
        }


        #endregion

        #region Get and Set

        void SetShutter(bool value)
        {
            SetOpenClosed(value);
        }


        #endregion

        private IndexedShutterState LastState
        {
            get => _LastState;
            set
            {
                if (Equals(_LastState, value)) return;
                _LastState = value;
                OnPropertyChanged();
            }
        }

        public void UpdateState(IndexedShutterState shutterMaybeNull)
        {
            // A null report marks the state as unknown and leaves every other property at its last
            // value.
            if (shutterMaybeNull == null) {
                IsIndeterminate = true;
                return;
            }

            LastState = shutterMaybeNull;

            // A blank name is replaced only for index 0; for example, index 2 with an empty name
            // keeps the empty name.
            ShutterName = string.IsNullOrWhiteSpace(shutterMaybeNull.Name)
                          && shutterMaybeNull.Index == 0
                              ? "Main"
                              : shutterMaybeNull.Name;


            // This writes the private observed property, so no request goes back to the device,
            // whereas assigning IsOpen would call SetShutter.
            _IsOpen = shutterMaybeNull.IsShutterOpen;

            IsIndeterminate = false;

            IsHidden = shutterMaybeNull.IsHidden;


            IsClosedForSafetyReasons = shutterMaybeNull.IsClosedUntilNotice;

            _StateExceptUntilNotice = shutterMaybeNull.StateExceptUntilNotice;


            ShutterTemporarilyClosedReasonsInfo =
                GenerateShutterClosedReason(shutterMaybeNull);
        }

        private string GenerateShutterClosedReason(IndexedShutterState shutter)
        {
            // The result is empty whenever the shutter is not closed until notice.
            if (shutter == null || !shutter.IsClosedUntilNotice) return string.Empty;

            // The ID part before "_Timed_" is kept, and the second Distinct merges IDs that differ
            // only in that suffix; for example, "Door_Timed_532", "Door_Timed_none" and "Laser"
            // become "Door" and "Laser".
            var closedrReasons =
                shutter.UntilNoticeCloseIDs
                       // remove the wavelength annotations: <atomic-reason-ID>_Timed_wavelength-int-or-none
                       .Distinct()
                       .Select(d => d.Split(new string[] { "_Timed_" }, StringSplitOptions.RemoveEmptyEntries)[0])
                       .Distinct();

            return string.Join(Environment.NewLine, closedrReasons);
        }


        #region boilerplate

        [PostSharpCommand]
        public ICommand CloseShutterCommand { get; protected set; }

        /// <summary>
        /// Sends a close request no matter what the current observed state is.
        /// </summary>
        public void CloseShutter()
        {
            SetShutter(false);
        }

        /// <summary>
        /// Returns the last non-null reported state, or the index-only placeholder if none has
        /// arrived.
        /// </summary>
        public IndexedShutterState GetState()
        {
            return LastState;
        }

        #endregion
    }

}
