/*
 * Builds the application's service provider and view models and keeps them in bindable properties
 * for the UI. It also polls the connected device in the background for new failures and messages,
 * and exposes methods behind keyboard-shortcut commands. The public constructor binds the commands
 * and then calls Create, which constructs ServicesProvider first because every view model takes
 * it. Create then starts a polling loop that checks every three seconds and shows new items
 * through the UI dispatcher. Dispose stops that loop and disposes everything Create registered in
 * ToDispose. The static DefaultLean builds a separate instance on first access and refuses to run
 * when the current application is App.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ApplicationInsightsWeaver;
using Microsoft.ApplicationInsights.DataContracts;
using PostSharp.Patterns.Xaml;
using SimpleMvvmToolkit;
using System.Threading;
using System.Threading.Tasks;

namespace Garlic
{
    [DependencyObjectAspect]
    public class LeanLocator : IDisposable, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The argument is ignored and only selects the protected constructor. Lazy&lt;T&gt; built
        /// from a factory alone uses thread-safe ExecutionAndPublication mode, so concurrent first
        /// calls to DefaultLean still construct a single instance.
        /// </summary>
        private static readonly Lazy<LeanLocator> lazy = new Lazy<LeanLocator>(() => new LeanLocator("lazylazy"));

        /// <summary>
        /// Holds the event subscriptions and child objects created in Create. Dispose disposes them
        /// in the order they were added, so the failure and serial-number subscriptions go before
        /// ServicesProvider, and then clears the list.
        /// </summary>
        protected readonly List<IDisposable> ToDispose = new List<IDisposable>();

        /// <summary>
        /// Handles device user preferences
        /// </summary>
        private IDeviceUserPreferencesProvider _userPreferencesProvider;

        /// <summary>
        /// Handles all motors of users interest ei. all motors that current user can access
        /// </summary>
        private IAllMotorsViewModel _allMotorsViewModel;

        /// <summary>
        /// Handles output control which consists of quick control, minimum control and advanced control
        /// </summary>
        private IOutputControlViewModel _outputControlViewModel;

        /// <summary>
        /// Provides services
        /// </summary>
        private ServicesProvider _servicesProvider;

        /// <summary>
        /// Provides showing dialogs
        /// </summary>
        private IShowDialogExtended _showDialogProvider;

        /// <summary>
        /// Handles default info user control
        /// </summary>
        private DefaultInfoViewModel _defaultInfoViewModel;

        /// <summary>
        /// Handles saved motor positions
        /// </summary>
        private SavedMotorPositionsViewModel _motorPositionsSaverViewModel;

        /// <summary>
        /// Handles laser control (pump, SHG, OPA)
        /// </summary>
        private LaserControlViewModel _laserControlViewModel;

        /// <summary>
        /// Handles all of the shutters
        /// </summary>
        private ShuttersViewModel _shuttersViewModel;

        /// <summary>
        /// Tells if the connected server version is to old
        /// </summary>
        private bool _isServerVersionTooOld;

        /// <summary>
        /// Backing fields for the four command properties. Nothing in this class assigns them
        /// directly; the constructors call Utils.PostSharpCommandBinder.BindCommands(this) before
        /// Create.
        /// </summary>
        private ICommand _focusMotorUserControlCommand;
        private ICommand _switchShutterCommand;
        private ICommand _focusWavelengthTextBoxCommand;
        private ICommand _focusQuickLaserControlCommand;

        /// <summary>
        /// Can be overriden if specific minimum server version is needed
        /// </summary>
        public virtual Version MinimumServerVersionRequired => new Version(0, 7, 0, 0);

        /// <summary>
        /// Each property below uses the same setter pattern: assigning the instance already held
        /// raises no PropertyChanged. Create assigns the view-model properties once, in dependency
        /// order.
        /// </summary>
        public IDeviceUserPreferencesProvider UserPreferencesProvider
        {
            get { return _userPreferencesProvider; }
            private set
            {
                if (object.Equals(_userPreferencesProvider, value)) return;
                _userPreferencesProvider = value;
                OnPropertyChanged();
            }
        }

        public IAllMotorsViewModel AllMotorsViewModel
        {
            get { return _allMotorsViewModel; }
            private set
            {
                if (object.Equals(_allMotorsViewModel, value)) return;
                _allMotorsViewModel = value;
                OnPropertyChanged();
            }
        }

        public IOutputControlViewModel OutputControlViewModel
        {
            get { return _outputControlViewModel; }
            private set
            {
                if (object.Equals(_outputControlViewModel, value)) return;
                _outputControlViewModel = value;
                OnPropertyChanged();
            }
        }

        public ServicesProvider ServicesProvider
        {
            get { return _servicesProvider; }
            private set
            {
                if (object.Equals(_servicesProvider, value)) return;
                _servicesProvider = value;
                OnPropertyChanged();
            }
        }

        public IShowDialogExtended ShowDialogProvider
        {
            get { return _showDialogProvider; }
            private set
            {
                if (object.Equals(_showDialogProvider, value)) return;
                _showDialogProvider = value;
                OnPropertyChanged();
            }
        }

        public DefaultInfoViewModel DefaultInfoViewModel
        {
            get { return _defaultInfoViewModel; }
            private set
            {
                if (object.Equals(_defaultInfoViewModel, value)) return;
                _defaultInfoViewModel = value;
                OnPropertyChanged();
            }
        }

        public SavedMotorPositionsViewModel MotorPositionsSaverViewModel
        {
            get { return _motorPositionsSaverViewModel; }
            private set
            {
                if (object.Equals(_motorPositionsSaverViewModel, value)) return;
                _motorPositionsSaverViewModel = value;
                OnPropertyChanged();
            }
        }

        public LaserControlViewModel LaserControlViewModel
        {
            get { return _laserControlViewModel; }
            private set
            {
                if (object.Equals(_laserControlViewModel, value)) return;
                _laserControlViewModel = value;
                OnPropertyChanged();
            }
        }

        public ShuttersViewModel ShuttersViewModel
        {
            get { return _shuttersViewModel; }
            private set
            {
                if (object.Equals(_shuttersViewModel, value)) return;
                _shuttersViewModel = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Written only by UpdateIsServerVersionTooOld. It stays false until a serial-number change
        /// triggers a check that succeeds.
        /// </summary>
        public bool IsServerVersionTooOld
        {
            get { return _isServerVersionTooOld; }
            private set
            {
                if (_isServerVersionTooOld == value) return;
                _isServerVersionTooOld = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Created with the instance. Its token goes to the polling loop in Create, and Dispose
        /// cancels and disposes it.
        /// </summary>
        private CancellationTokenSource CancelFailuresUpdates { get; } = new CancellationTokenSource();

        /// <summary>
        /// Construction order matters because later constructors take earlier results.
        /// LaserControlViewModel must exist before OutputControlViewModel, and AllMotorsViewModel
        /// before SavedMotorPositionsViewModel. OutputControlViewModel and ShuttersViewModel must
        /// exist before DefaultInfoViewModel. showDialogProvider is null when called from the
        /// design-time constructor.
        /// </summary>
        private void Create(IShowDialogExtended showDialogProvider, SynchronizationContext uiContext)
        {
            ShowDialogProvider = showDialogProvider; 
            ServicesProvider = new ServicesProvider(new AccessLevelProvider(), uiContext);
            // Failures pushed by the service take the same display path as polled ones.
            ToDispose.Add(ServicesProvider.DeviceFailureDetected.Subscribe(d => HandleGeneralFailureDetected(d)));
            // Returns at once without awaiting. The loop's first pass waits three seconds, by
            // which time the rest of Create has finished.
            UpdateFailuresAndMessagesInLoop(CancelFailuresUpdates.Token);
            // Re-evaluates the minimum-version flag whenever the connected device's serial number
            // changes.
            ToDispose.Add(ServicesProvider.ConnectedDeviceSerialNumberChanged.Subscribe(d => UpdateIsServerVersionTooOld()));

            UserPreferencesProvider = new DeviceUserPreferencesProvider(ServicesProvider, new SettingsPersister(GlobalStuff.PerDeviceConfigurationFolder));
            AllMotorsViewModel = new AllMotorsViewModel(ServicesProvider, UserPreferencesProvider, ShowDialogProvider);
            LaserControlViewModel = new LaserControlViewModel(ServicesProvider, UserPreferencesProvider);
            ShuttersViewModel = new ShuttersViewModel(ServicesProvider);

            OutputControlViewModel = new OutputControlViewModel(ServicesProvider, UserPreferencesProvider, ShowDialogProvider, LaserControlViewModel);
            MotorPositionsSaverViewModel = new SavedMotorPositionsViewModel(ServicesProvider, AllMotorsViewModel, ShowDialogProvider);
            DefaultInfoViewModel = new DefaultInfoViewModel(ServicesProvider, OutputControlViewModel, ShowDialogProvider, UserPreferencesProvider, ShuttersViewModel, new AmbientSensorsViewModel(ServicesProvider, ShowDialogProvider));

            // Registered after the two subscriptions, so those are disposed before the provider
            // they subscribe to.
            ToDispose.Add(ServicesProvider);
            ToDispose.Add(AllMotorsViewModel);
            ToDispose.Add(OutputControlViewModel);
            ToDispose.Add(MotorPositionsSaverViewModel);
            ToDispose.Add(DefaultInfoViewModel);
            ToDispose.Add(UserPreferencesProvider);
            ToDispose.Add(LaserControlViewModel);
            ToDispose.Add(ShuttersViewModel);
        }


        /// <summary>
        /// The loop checks cancellation only at the top of each pass, and Task.Delay is not given
        /// the token. A pass already waiting finishes its delay and may poll once more after
        /// cancellation. Polling is skipped while ServicesProvider reports no connection.
        /// </summary>
        private void UpdateFailuresAndMessagesInLoop(CancellationToken cancel)
        {
            Task.Run(async() =>
            {
                while (!cancel.IsCancellationRequested)
                {
                    await Task.Delay(3000);
                    if (ServicesProvider.IsConnected)
                    {
                        PollFailures();
                        PollMessages();
                    }
                }
            });
        }

        /// <summary>
        /// Polling state shared by PollFailures and PollMessages. It is only touched from the single
        /// background loop.
        /// </summary>
        private string LastFailureGuid = null;
        private string LastMessageGuid = null;
        /// <summary>
        /// The first successful download only records the newest GUID and shows nothing. Items
        /// already on the device when polling begins therefore produce no dialogs.
        /// </summary>
        private bool HasDownloadedFailures = false;
        private bool HasDownloadedMessages = false;
        /// <summary>
        /// Assumes the newest failure is last in the list and walks backwards until it reaches the
        /// last GUID seen. Example: with LastFailureGuid = B and a new list [A, B, C, D], it shows
        /// D and then C, stops at B, and stores D. If B is no longer in the list, every entry is
        /// shown.
        /// </summary>
        private void PollFailures()
        {
            List<Mint.Services.GeneralFailure> failures;
            try
            {
                failures = ServicesProvider.GeneralInformationService.GetFailures();
            }
            catch
            {
                // A failed download changes no state, so the next pass three seconds later retries
                // from the same GUID.
                return;
            }
            if (HasDownloadedFailures)
            {
                for (int i = failures.Count - 1; i >= 0; i--)
                {
                    var failure = failures[i];
                    // LastFailureGuid is null when every earlier download was empty, so the first
                    // failures to appear afterwards are all shown.
                    if (LastFailureGuid != null && failure.GUID == LastFailureGuid)
                        break;
                    HandleGeneralFailureDetected(failure);
                }
            }
            HasDownloadedFailures = true;
            // An empty list keeps the previous GUID rather than resetting it.
            if (failures.Count > 0)
                LastFailureGuid = failures.Last().GUID;
        }
        /// <summary>
        /// Same scheme as PollFailures, with its own GUID and first-download flag, but each new
        /// message opens an information dialog.
        /// </summary>
        private void PollMessages()
        {
            List<Mint.Services.GeneralPurposeMessage> messages;
            try
            {
                messages = ServicesProvider.GeneralInformationService.GetMessages();
            }
            catch
            {
                return;
            }
            if (HasDownloadedMessages)
            {
                for (int i = messages.Count - 1; i >= 0; i--)
                {
                    var message = messages[i];
                    if (LastMessageGuid != null && message.GUID == LastMessageGuid)
                        break;
                    HandleGenerealMessageDetected(message);
                }
            }
            HasDownloadedMessages = true;
            if (messages.Count > 0)
                LastMessageGuid = messages.Last().GUID;
        }


        /// <summary>
        /// A failure in GetGeneralInformation is swallowed the same way as a parse failure and
        /// leaves the flag unchanged.
        /// </summary>
        private void UpdateIsServerVersionTooOld()
        {
            try
            {
                var info = ServicesProvider.GeneralInformationService.GetGeneralInformation();
                // A server string that Version.Parse rejects throws and leaves the flag at its
                // previous value. "0.6.9" counts as too old against 0.7.0.0. Missing build or
                // revision parts count as 0, so "0.7.0" is not too old.
                var serverVersion = Version.Parse(info.ServerVersion);
                // Version reports absent Build and Revision parts as -1. Without Math.Max, a
                // parsed "0.7.0" would have revision -1 and compare below 0.7.0.0.
                IsServerVersionTooOld = new Version(serverVersion.Major, serverVersion.Minor, Math.Max(serverVersion.Build, 0), Math.Max(serverVersion.Revision, 0)) < MinimumServerVersionRequired;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Adds the device serial number and model as properties on the telemetry event it
        /// receives. The null-conditional access adds null values when ServicesProvider has not
        /// been assigned yet.
        /// </summary>
        [ModifyTelemetry]
        void ModifyTelemetryData(EventTelemetry data)
        {
            data.Properties.Add("SN", this?.ServicesProvider?.SerialNumber);
            data.Properties.Add("Model", this?.ServicesProvider?.DeviceModel);
        }


        /// <summary>
        /// Called from the polling loop and from the DeviceFailureDetected subscription. The text,
        /// including the serial number, is built on the calling thread. The dialog is shown through
        /// the dispatcher with BeginInvoke, which queues it and returns without waiting. The
        /// failure GUID is passed along with the text.
        /// </summary>
        private void HandleGeneralFailureDetected(Mint.Services.GeneralFailure failure)
        {
            string message = "Device " + ServicesProvider.SerialNumber + ": " + Environment.NewLine + failure.Description;
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ShowDialogProvider.ShowErrorOnlyOnceDismissOnNext(message, failure.GUID);
                }));
        }


        /// <summary>
        /// Mirrors HandleGeneralFailureDetected for messages. The ShowInformationAsync call is
        /// queued on the dispatcher and its result is not awaited.
        /// </summary>
        private void HandleGenerealMessageDetected(Mint.Services.GeneralPurposeMessage message)
        {
            string message2 = "Device " + ServicesProvider.SerialNumber + ": " + Environment.NewLine + message.Description;
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                ShowDialogProvider.ShowInformationAsync(message2);
            }));
        }

        /// <summary>
        /// Command for focusing on a certany motor
        /// </summary>
        [Utils.PostSharpCommand]
        public ICommand FocusMotorUserControlCommand
        {
            get { return _focusMotorUserControlCommand; }
            private set
            {
                if (object.Equals(_focusMotorUserControlCommand, value)) return;
                _focusMotorUserControlCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Focuses on motor with index: 'motorIndex'
        /// </summary>
        /// <param name="motorIndex"></param>
        public void FocusMotorUserControl(string motorIndex)
        {
            // The index arrives as a string command parameter. Non-numeric text returns silently.
            // The match is on Motor.Index, not on the motor's position in the list, and no match
            // does nothing.
            int index;
            if (!int.TryParse(motorIndex, out index)) return;
            var item = AllMotorsViewModel.Motors.FirstOrDefault(x => x.Motor.Index == index);

            if (null != item)
            {
                item.SetFocusOnControl();
            }
        }

        /// <summary>
        /// Command to trigger the sshutter button
        /// </summary>
        [Utils.PostSharpCommand]
        public ICommand SwitchShutterCommand
        {
            get { return _switchShutterCommand; }
            private set
            {
                if (object.Equals(_switchShutterCommand, value)) return;
                _switchShutterCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Triggers the shutter
        /// </summary>
        public void SwitchShutter()
        {
            // While the shutter is held closed for safety, the shortcut forces it closed instead
            // of toggling. It therefore can never open the shutter in that state.
            if (OutputControlViewModel.IsShutterTemporarilyClosedDueSafetyReasons)
            {
                OutputControlViewModel.IsShutterOpen = false;
            }
            else
            {
                OutputControlViewModel.IsShutterOpen = !OutputControlViewModel.IsShutterOpen;
            }
        }

        /// <summary>
        /// Command to focus wavelength text box for growing up or down
        /// </summary>
        [Utils.PostSharpCommand]
        public ICommand FocusWavelengthTextBoxCommand
        {
            get { return _focusWavelengthTextBoxCommand; }
            private set
            {
                if (object.Equals(_focusWavelengthTextBoxCommand, value)) return;
                _focusWavelengthTextBoxCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Focus wavelengt text box for growing up and down
        /// </summary>
        public void FocusWavelengthTextBox()
        {
            // Delegates to the output control view model, which owns the wavelength text box
            // focus.
            OutputControlViewModel.SetFocusOnWavelengthTextBox();
        }


        /// <summary>
        /// Command to focus quick laser control user control (used when hotkey)
        /// </summary>
        [Utils.PostSharpCommand]
        public ICommand FocusQuickLaserControlCommand
        {
            get { return _focusQuickLaserControlCommand; }
            private set
            {
                if (object.Equals(_focusQuickLaserControlCommand, value)) return;
                _focusQuickLaserControlCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Focuses wavelength quick laser control
        /// </summary>
        public void FocusQuickLaserControl()
        {
            // A popup bound to LaserControlViewModel is created only when the output control is
            // not already showing the laser control. When it is showing, wnd stays null and
            // nothing is focused.
            QuickLaserControlView wnd = null;
            if (!OutputControlViewModel.ShowLaserControl)
            {
                wnd = new QuickLaserControlView { DataContext = LaserControlViewModel };
                Utils.popUpControl.showControl(wnd);
            }

            if (null != wnd)
            {
                wnd.Focus();
                Keyboard.Focus(wnd);
            }
        }



        /// <summary>
        /// disposedValue makes any later call a no-op. The loop is cancelled before the children
        /// are disposed. A call with disposing false only sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    CancelFailuresUpdates?.Cancel();
                    CancelFailuresUpdates?.Dispose();
                    ToDispose.ForEach(x => x.Dispose());

                    ToDispose.Clear();
                }


                disposedValue = true;
            }
        }

        /// <summary>
        /// Protected so subclasses overriding Dispose(bool) can check it.
        /// </summary>
        protected bool disposedValue = false;

        /// <summary>
        /// Dispose service
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the calling property, so each setter raises the
        /// event for itself without passing a string.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Commands are bound before Create builds the view models.
        /// </summary>
        public LeanLocator(IShowDialogExtended showDialogProvider, SynchronizationContext uiContext)
        {
            Utils.PostSharpCommandBinder.BindCommands(this);
            Create(showDialogProvider, uiContext);
        }

        /// <summary>
        /// Throws when the running application is App, so this constructor only works outside it,
        /// such as in a designer. It passes a null dialog provider and whatever
        /// SynchronizationContext is current on the constructing thread.
        /// </summary>
        protected LeanLocator(string willIgnore)
        {
            if (Application.Current is App)
            {
                throw new NotSupportedException("Static LeanLocator is for design time only!");
            }
            Utils.PostSharpCommandBinder.BindCommands(this);
            Create(null, SynchronizationContext.Current);
        }

        /// <summary>
        /// Every access returns the same instance, built through the protected constructor on first
        /// use.
        /// </summary>
        public static LeanLocator DefaultLean
        {
            get
            {
                return lazy.Value;
            }
        }


    }
}
