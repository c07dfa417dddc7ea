/*
 * UpdateMotors, which the Looper runs every 250 ms, reads the motor data from the motors service
 * and only then moves to the application dispatcher, where SyncMotors changes Motors and
 * RecentlyUsedMotors. motorsMadeWith ties the view models to the service instance they were built
 * with; when the service instance changes, or the device's serial number changes and clears the
 * field, every motor is disposed and built again on the next update. Focus is not set here
 * directly: FocusThisMotor asks the control for focus, and FocusedMotor changes only when the
 * motor's notice comes back through Notify. Dispose releases the loop, the subscriptions and the
 * motors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Mint;
using Mint.Abstractions;
using Mint.Services;
using SimpleMvvmToolkit;
using Utils;

namespace Garlic
{
    /// <summary>
    /// One MotorClientViewModel per motor of the connected device, kept current from the motors
    /// service every 250 ms; while the device does not answer, every motor is marked unavailable.
    /// It follows which motor has the focus through the bus's MotorFocused and MotorUnFocused
    /// notices, and remembers the motors used before.
    /// </summary>
    public class AllMotorsViewModel : IAllMotorsViewModel, INotifyable
    {
        /// <summary>
        /// RecentlyUsedMotors is trimmed from its end to this count each time a new motor is
        /// focused.
        /// </summary>
        public const int MaxRecentlyUsedMotors = 10;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private ServicesProvider Services { get; }
        private IDeviceUserPreferencesProvider UserPreferencesProvider { get; }
        private UpdateStateHelper Looper { get; }
        /// <summary>
        /// The subscriptions made in the constructor are disposed with the view model.
        /// </summary>
        private readonly List<IDisposable> toDispose = new List<IDisposable>();

        /// <summary>
        /// The channel the motors were made with; motors of an older channel are made again.
        /// </summary>
        private IMotorsService motorsMadeWith;
        /// <summary>
        /// This flag starts false and becomes true after a successful sync, so failures before the
        /// first success mark nothing.
        /// </summary>
        private bool areMotorsAvailable;

        public AllMotorsViewModel(ServicesProvider servicesProvider, IDeviceUserPreferencesProvider userPreferencesProvider, IShowDialogExtended showDialogProvider)
        {
            Services = servicesProvider;
            UserPreferencesProvider = userPreferencesProvider;
            Services.PropertyChanged += Services_PropertyChanged;
            // Another device has other motors, so none is kept.
            toDispose.Add(Services.ConnectedDeviceSerialNumberChanged.Subscribe(d => motorsMadeWith = null));
            // Every tab's motors post to the same bus tokens, so Notify filters out the notices
            // for motors this instance does not hold.
            MessageBus.Default.Register(MessageBusTokens.MotorFocused, this);
            MessageBus.Default.Register(MessageBusTokens.MotorUnFocused, this);
            PostSharpCommandBinder.BindCommands(this);
            Looper = new UpdateStateHelper(TimeSpan.FromMilliseconds(250), UpdateMotors) { IgnoreExceptions = true, LogExceptions = false };
        }

        public string SerialNumber => Services.SerialNumber;
        public string DeviceModel => Services.DeviceModel;

        public FullyObservableCollection<IMotorClientViewModel> Motors { get; } = new FullyObservableCollection<IMotorClientViewModel>();

        /// <summary>
        /// Motors focused before the one focused last, the most recent first.
        /// </summary>
        public ObservableCollection<IMotorClientViewModel> RecentlyUsedMotors { get; } = new ObservableCollection<IMotorClientViewModel>();

        private IMotorClientViewModel lastFocusedMotor;
        public IMotorClientViewModel LastFocusedMotor
        {
            get => lastFocusedMotor;
            private set
            {
                if (Equals(lastFocusedMotor, value)) return;
                lastFocusedMotor = value;
                OnPropertyChanged();
            }
        }

        private IMotorClientViewModel focusedMotor;
        /// <summary>
        /// The motor whose control has the focus now; null while none has.
        /// </summary>
        public IMotorClientViewModel FocusedMotor
        {
            get => focusedMotor;
            private set
            {
                if (Equals(focusedMotor, value)) return;
                focusedMotor = value;
                OnPropertyChanged();
            }
        }

        public Dictionary<int, List<NamedMotorPosition>> GetNamedPositions()
        {
            // SyncMotors adds a motor only for an index it does not yet hold, so ToDictionary
            // meets no duplicate key.
            return Motors.ToList().ToDictionary(d => d.Motor.Index, d => d.Motor.NamedPositions.ToList());
        }

        public void FocusThisMotor(IMotorClientViewModel motor)
        {
            // Does nothing for a null motor.
            motor?.SetFocusOnControl();
        }

        [PostSharpCommand]
        public ICommand GoToNextMotorCommand { get; private set; }

        /// <summary>
        /// Focuses the motor after the focused one, or the first when none has the focus.
        /// </summary>
        public void GoToNextMotor()
        {
            FocusNeighbour(+1);
        }

        [PostSharpCommand]
        public ICommand GoToPreviousMotorCommand { get; private set; }

        public void GoToPreviousMotor()
        {
            FocusNeighbour(-1);
        }

        private void FocusNeighbour(int direction)
        {
            if (Motors.Count == 0)
                return;
            // A focused motor that is no longer in Motors gives -1 and is treated as no focus.
            var index = FocusedMotor == null ? -1 : Motors.IndexOf(FocusedMotor);
            // Adding Count before the modulo keeps the result non-negative. With 4 motors: from
            // index 0 going back gives (0-1+4)%4 = 3, from 3 going forward gives 0, and with no
            // focus forward gives 0 and back gives 3.
            var next = index < 0
                ? (direction > 0 ? 0 : Motors.Count - 1)
                : (index + direction + Motors.Count) % Motors.Count;
            FocusThisMotor(Motors[next]);
        }

        /// <summary>
        /// The notices of this device's motors only; other tabs' motors go to their own view
        /// model.
        /// </summary>
        public void Notify(string token, object sender, NotificationEventArgs e)
        {
            // Notices that arrive after disposal, or for another instance's motors, are ignored.
            if (disposedValue || !(sender is IMotorClientViewModel motor) || !Motors.Contains(motor))
                return;
            if (token == MessageBusTokens.MotorFocused)
            {
                MotorFocused(motor);
            }
            else if (token == MessageBusTokens.MotorUnFocused && Equals(FocusedMotor, motor))
            {
                // Only the focused motor's own unfocus clears FocusedMotor, so an unfocus notice
                // that arrives after the next motor's focus notice does not wipe out the new
                // focus.
                FocusedMotor = null;
            }
        }

        /// <summary>
        /// The motor focused before goes to the front of the recently used ones.
        /// </summary>
        private void MotorFocused(IMotorClientViewModel motor)
        {
            FocusedMotor = motor;
            // Focusing the same motor again leaves the recent list as it is.
            if (Equals(LastFocusedMotor, motor))
                return;
            if (LastFocusedMotor != null)
            {
                // Removing before inserting keeps each motor in the list once. Focusing A, then B,
                // then C gives [A] and then [B, A].
                RecentlyUsedMotors.Remove(LastFocusedMotor);
                RecentlyUsedMotors.Insert(0, LastFocusedMotor);
            }
            // The newly focused motor becomes LastFocusedMotor, so it is taken out of the motors
            // used before it.
            RecentlyUsedMotors.Remove(motor);
            while (RecentlyUsedMotors.Count > MaxRecentlyUsedMotors)
                RecentlyUsedMotors.RemoveAt(RecentlyUsedMotors.Count - 1);
            LastFocusedMotor = motor;
        }

        #region Updating

        private void UpdateMotors()
        {
            // While disconnected, the service is not called at all.
            if (!Services.IsConnected)
            {
                SetUnAvailable();
                return;
            }
            var service = Services.MotorsService;
            List<MotorData> motors;
            try
            {
                // Any exception from the service is treated as the device not answering.
                motors = service.GetAllProperties().Motors;
            }
            catch (Exception)
            {
                SetUnAvailable();
                return;
            }
            // Invoke waits for the sync, so the flag below is set only after the collections are
            // current.
            Application.Current.Dispatcher.Invoke(() => SyncMotors(service, motors));
            // A later failure will mark the motors unavailable again.
            areMotorsAvailable = true;
        }

        /// <summary>
        /// Updates the motors the device reports, adds the new ones and drops those it no longer
        /// reports.
        /// </summary>
        private void SyncMotors(IMotorsService service, List<MotorData> motors)
        {
            // Each MotorClient holds the service it was made with, so a new service instance, or a
            // field cleared by a serial-number change, rebuilds every motor.
            if (!ReferenceEquals(service, motorsMadeWith))
            {
                RemoveMotors(Motors.ToList());
                motorsMadeWith = service;
            }
            // Motors whose index the device no longer reports are removed.
            RemoveMotors(Motors.Where(d => !motors.Any(m => m.Index == d.Motor.Index)).ToList());
            foreach (var data in motors)
            {
                var existing = Motors.FirstOrDefault(d => d.Motor.Index == data.Index);
                if (existing != null)
                {
                    // Existing motors are updated in place, so their view models, focus and place
                    // in the recent list stay.
                    existing.Motor.UpdateFromRepresentationalState(data);
                    continue;
                }
                // The lambdas read the serial number and model each time they are called, so later
                // changes to Services are reflected.
                var motor = new MotorClient(data.Index, service, () => Services.SerialNumber, () => Services.DeviceModel);
                motor.UpdateFromRepresentationalState(data);
                Motors.Add(new MotorClientViewModel(motor, Services, UserPreferencesProvider));
            }
        }

        private void RemoveMotors(List<IMotorClientViewModel> toRemove)
        {
            foreach (var motor in toRemove)
            {
                Motors.Remove(motor);
                RecentlyUsedMotors.Remove(motor);
                // Clearing these keeps a disposed view model from staying exposed as focused.
                if (Equals(LastFocusedMotor, motor))
                    LastFocusedMotor = null;
                if (Equals(FocusedMotor, motor))
                    FocusedMotor = null;
                motor.Dispose();
            }
        }

        /// <summary>
        /// Marks every motor unavailable once, when the device stops answering.
        /// </summary>
        private void SetUnAvailable()
        {
            // The flag limits this to one pass per outage rather than once every 250 ms.
            if (!areMotorsAvailable)
                return;
            areMotorsAvailable = false;
            foreach (var motor in Motors.ToList())
                motor.Motor.SetUnAvailable();
        }

        private void Services_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The services' changes are passed on under this view model's own property names.
            if (e.PropertyName == nameof(ServicesProvider.SerialNumber))
                OnPropertyChanged(nameof(SerialNumber));
            if (e.PropertyName == nameof(ServicesProvider.DeviceModel))
                OnPropertyChanged(nameof(DeviceModel));
        }

        #endregion

        #region IDisposable Support
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Looper.Dispose();
                    toDispose.ForEach(d => d.Dispose());
                    Services.PropertyChanged -= Services_PropertyChanged;
                    // Each view model is disposed, but the Motors collection itself is not
                    // cleared.
                    Motors.ToList().ForEach(d => d.Dispose());
                }
                // Once set, this flag makes Notify ignore bus notices and makes a second Dispose
                // do nothing.
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
