/*
 * Keeps a bindable view of a remote laser by polling the laser service in a background loop and
 * copying the reported status into properties. It also sends user actions to that service: output
 * on or off, preset execution, alignment mode, pulse-picker dividers and choosing a laser by
 * address. The underscore-prefixed private properties are written by the poll loop and only raise
 * change notifications. The public setters call the service first and leave the displayed value to
 * be corrected by the next poll. User-editable values are loaded from device preferences when the
 * connected device's serial number changes, and SaveSettings writes them back on each edit. The
 * constructor wires the collection handlers, binds the commands and starts polling; Dispose stops
 * the polling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Mint.Laser;
using Mint.Services;
using Utils;
using BasicLaserInterface;
using System.Windows.Input;
using PostSharp.Patterns.Xaml;
using PostSharp.Aspects;
using PostSharp.Serialization;
using System.Threading;

namespace Garlic
{
    [DependencyObject]
    public class LaserControlViewModel : INotifyPropertyChanged, IDisposable
    {
        #region Dispose

        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Cancelling this token makes the pending Task.Delay in the poll loop throw,
                    // so no further polls run.
                    _CloseCTS?.Cancel();
                }

                disposedValue = true;
            }
        }

        // Dieser Code wird hinzugefügt, um das Dispose-Muster richtig zu implementieren.
        public void Dispose()
        {
            // Ändern Sie diesen Code nicht. Fügen Sie oben in "Dispose(bool disposing)" Bereinigungscode ein.
            Dispose(true);
        }
        #endregion
        /// <summary>
        /// Divider choices shown to the user; the handlers attached in the constructor save
        /// preferences whenever entries or their Divider values change.
        /// </summary>
        public FullyObservableCollection<PPDividerEntry> PPDividers { get; } = new FullyObservableCollection<PPDividerEntry>();

        /// <summary>
        /// Shared by RefreshAsync, which polls until it is cancelled, and Dispose, which cancels
        /// it.
        /// </summary>
        private readonly CancellationTokenSource _CloseCTS = new CancellationTokenSource();
        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Most callers pass the name explicitly because they also raise notifications for
        /// dependent or wrapper properties.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Garlic Services

        private IDeviceUserPreferencesProvider SettingsProvider { get; }

        private ServicesProvider Services { get; }

        /// <summary>
        /// Read from Services on every access, so it follows whatever instance the provider returns
        /// at that moment.
        /// </summary>
        private ILaserService LaserService {
            get {
                return Services.LaserService;
            }
        }

        #endregion

        #region Properties
        private bool _isOutputEnabled;
        /// <summary>
        /// The poll loop writes here to mirror the laser without sending commands. It raises the
        /// public name as well so that bindings to IsOutputEnabled refresh.
        /// </summary>
        private bool _IsOutputEnabled {
            get {
                return _isOutputEnabled;
            }
            set {
                if (_isOutputEnabled == value)
                    return;

                _isOutputEnabled = value;
                OnPropertyChanged("IsOutputEnabled");
                OnPropertyChanged("_IsOutputEnabled");
            }
        }

        public bool IsOutputEnabled {
            get {
                return _IsOutputEnabled;
            }
            // The setter only sends EnableOutput or DisableOutput and never stores the value. The
            // notification at the end makes a bound toggle snap back to the stored state until the
            // next poll reports the real output state.
            set {
                if (IsOutputEnabled == value)
                    return;
                
                // Service errors are swallowed here because the service reports them itself; the
                // displayed state then stays as the last poll saw it.
                try {
                    if (value)
                        LaserService.EnableOutput();

                    if (!value)
                        LaserService.DisableOutput();
                } catch {
                    // already reported in service
                }

                OnPropertyChanged("IsOutputEnabled");
            }
        }

        /// <summary>
        /// The body is empty.
        /// </summary>
        [Obsolete("logging only, do not use")]
        public void SetPP(int value) {

        }

        /// <summary>
        /// Bestimmt, ob eine neue Preset-Ausführung stattfinden darf.
        /// </summary>
        public bool IsPresetExecutionPossible {
            get {
                // Reads FullState directly; the FullState setter raises this name whenever a new
                // state arrives.
                return FullState.ActualStatus == LaserStatus.Standby || FullState.ActualStatus == LaserStatus.Attenuated;
            }
        }

        /// <summary>
        /// Bestimmt, ob sich der Laser gerade ubergangszustand befindet
        /// </summary>
        public bool IsLaserInTransition {
            get {
                // Uses LaserState, which the poll loop updates only while the laser reports itself
                // connected, so it can lag behind FullState.ActualStatus after a disconnect.
                return LaserState == LaserStatus.Attenuating || LaserState == LaserStatus.Ignition;
            }
        }

        /// <summary>
        /// Goes through the IsOutputEnabled setter, so DisableOutput is sent only when output is
        /// currently shown as enabled.
        /// </summary>
        public void ClosePulsePicker() {
            IsOutputEnabled = false;
        }

        /// <summary>
        /// Goes through the IsOutputEnabled setter, so EnableOutput is sent only when output is
        /// currently shown as disabled.
        /// </summary>
        public void OpenPulsePicker() {
            IsOutputEnabled = true;
        }


        bool _showLaserStatusIndicator = true;
        private bool _ShowLaserStatusIndicator {
            get {
                return _showLaserStatusIndicator;
            }
            set {
                if (_showLaserStatusIndicator == value)
                    return;
                _showLaserStatusIndicator = value;
                OnPropertyChanged("ShowLaserStatusIndicator");
                OnPropertyChanged("_ShowLaserStatusIndicator");
            }
        }

        public bool ShowLaserStatusIndicator {
            get {
                return _ShowLaserStatusIndicator;
            }
            // Unlike the private wrapper, this setter persists the change.
            // SetupFromUserPreferences writes the wrapper instead so that loading does not trigger
            // a save.
            set {
                if (ShowLaserStatusIndicator == value)
                    return;

                _ShowLaserStatusIndicator = value;
                SaveSettings();
                OnPropertyChanged("ShowLaserStatusIndicator");
            }
        }

        private bool _showLaserControls = true;
        private bool _ShowLaserControls {
            get {
                return _showLaserControls;
            }
            set {
                if (_showLaserControls == value)
                    return;
                _showLaserControls = value;
                OnPropertyChanged("ShowLaserControls");
                OnPropertyChanged("_ShowLaserControls");
            }
        }

        /// <summary>
        /// Set back to true when the connected device changes, so the next successful poll reads
        /// the server version again.
        /// </summary>
        private bool _isFirstUpdate = true;
        private bool IsFirstUpdate {
            get {
                return _isFirstUpdate;
            }
            set {
                if (_isFirstUpdate == value)
                    return;
                _isFirstUpdate = value;
                OnPropertyChanged("IsFirstUpdate");
            }
        }

        /// <summary>
        /// Lässt Laserbediengerät ein oder ausblenden. 
        /// Während der Zündung bleibt die Sichtbarkeit unverändert, sonst wird das Laserbediengerät nur im Standby angezeigt.
        /// </summary>
        public bool ShowLaserControls {
            // The getter has a side effect: it stores its result in _ShowLaserControls. During
            // Ignition it returns the stored value. For example, Standby gives true, and a
            // following Ignition keeps true; Attenuated gives false, and a following Ignition
            // keeps false.
            get {
                if (this.FullState.ActualStatus == LaserStatus.Ignition)
                    return _ShowLaserControls;
                _ShowLaserControls = this.FullState.ActualStatus == LaserStatus.Standby;
                return _ShowLaserControls;
            }
        }

        private FullLaserState _FullState = new FullLaserState();
        public FullLaserState FullState {
            get {
                return _FullState;
            }
            // On a change it also raises the properties derived from the state,
            // IsPresetExecutionPossible and ShowLaserControls.
            private set {
                if (object.Equals(_FullState, value))
                    return;

                _FullState = value;
                OnPropertyChanged("IsPresetExecutionPossible");
                OnPropertyChanged("ShowLaserControls");
                OnPropertyChanged("FullState");
            }
        }

        private LaserStatus _LaserState;
        public LaserStatus LaserState {
            get {
                return this._LaserState;
            }
            // Kept separately from FullState.ActualStatus and written only by the poll loop while
            // connected. It drives IsLaserInTransition and LaserStatusAsString.
            private set {
                if (this._LaserState == value)
                    return;
                this._LaserState = value;
                OnPropertyChanged("IsLaserInTransition");
                OnPropertyChanged("LaserStatusAsString");
                OnPropertyChanged("LaserState");
            }
        }

        private string _CustomLaserIP = "192.168.244.10";
        public string CustomLaserIP {
            get {
                return _CustomLaserIP;
            }
            // The address used by GetLasersByIP; an exactly equal string, compared ordinally,
            // raises no notification.
            set {
                if (string.Equals(_CustomLaserIP, value, StringComparison.Ordinal))
                    return;

                _CustomLaserIP = value;
                OnPropertyChanged("CustomLaserIP");
            }
        }

        public string LaserStatusAsString {
            get {
                return this.LaserState.ToString();
            }
        }

        private PresetEntry _selectedPreset;
        private PresetEntry _SelectedPreset {
            get {
                return _selectedPreset;
            }
            set {
                if (object.Equals(_selectedPreset, value))
                    return;

                _selectedPreset = value;
                OnPropertyChanged("SelectedPreset");
                OnPropertyChanged("_SelectedPreset");
            }
        }

        public PresetEntry SelectedPreset {
            get {
                return _SelectedPreset;
            }
            // ExecutePreset sends this entry's PresetIndex. UpdatePresets replaces the selection
            // through _SelectedPreset after each reload.
            set {
                if (object.Equals(SelectedPreset, value))
                    return;

                _SelectedPreset = value;
                OnPropertyChanged("SelectedPreset");
            }
        }

        private RemoteLaserEntry _selectedLaser;
        private RemoteLaserEntry _SelectedLaser {
            get {
                return _selectedLaser;
            }
            set {
                if (object.Equals(_selectedLaser, value))
                    return;

                _selectedLaser = value;
                OnPropertyChanged("SelectedLaser");
                OnPropertyChanged("_SelectedLaser");
            }
        }

        public RemoteLaserEntry SelectedLaser {
            get {
                return _SelectedLaser;
            }
            // SetupNewLaser connects to this entry; UpdateLaserCollection selects the first entry
            // found.
            set {
                if (object.Equals(SelectedLaser, value))
                    return;

                _SelectedLaser = value;
                OnPropertyChanged("SelectedLaser");
            }
        }

        private FullyObservableCollection<PresetEntry> _Presets = new FullyObservableCollection<PresetEntry>();
        public FullyObservableCollection<PresetEntry> Presets {
            get {
                return _Presets;
            }
            // UpdatePresetCollection assigns a new sorted collection on each refresh, so this
            // setter is what tells bindings to switch collections.
            private set {
                if (object.Equals(Presets, value))
                    return;

                _Presets = value;
                OnPropertyChanged("Presets");
            }
        }

        public FullyObservableCollection<RemoteLaserEntry> AvailableLasers { get; } = new FullyObservableCollection<RemoteLaserEntry>();

        /// <summary>
        /// The poll loop reloads presets when more than this has passed since LastPresetUpdateTime.
        /// That field starts at DateTime's default, so the first connected poll always reloads.
        /// </summary>
        private TimeSpan PresetUpdatePeriod = TimeSpan.FromSeconds(30);
        private DateTime LastPresetUpdateTime;

        /// <summary>
        /// Wait before each poll, including the first one.
        /// </summary>
        private TimeSpan ServerPollPeriod = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Attenuator percentage sent on entering alignment mode. It is also the threshold the poll
        /// loop uses to decide whether the laser is in alignment mode.
        /// </summary>
        private double _AlignmentModeAttenuatorPercentage = 15;

        public double AlignmentModeAttenuatorPercentage {
            get {
                return _AlignmentModeAttenuatorPercentage;
            }
            set {
                if (_AlignmentModeAttenuatorPercentage == value)
                    return;
                // Values outside 1 to 100 are dropped without a notification or a save; for
                // example, 0 and 150 both keep the old value.
                if (value < 1 || value > 100)
                    return;

                _AlignmentModeAttenuatorPercentage = value;
                OnPropertyChanged("AlignmentModeAttenuatorPercentage");
                SaveSettings();
            }
        }

        private int _AlignmentModePPValue = 100;
        public int AlignmentModePPValue {
            get {
                return _AlignmentModePPValue;
            }
            // No range check is made here; the value is sent as the divider when alignment mode is
            // entered.
            set {
                if (_AlignmentModePPValue == value)
                    return;

                _AlignmentModePPValue = value;
                OnPropertyChanged("AlignmentModePPValue");
                SaveSettings();
            }
        }

        /// <summary>
        /// Divider restored on leaving alignment mode. It is captured only when the public setter
        /// enters the mode. If the poll loop detected the mode instead, leaving it restores 1 or
        /// whatever was captured last.
        /// </summary>
        private int _PPValueBeforeAlignmentMode = 1;

        private bool _isInAlignmentMode = false;
        private bool _IsInAlignmentMode {
            get {
                return _isInAlignmentMode;
            }
            set {
                if (_isInAlignmentMode == value)
                    return;
                _isInAlignmentMode = value;
                OnPropertyChanged("IsInAlignmentMode");
                OnPropertyChanged("_IsInAlignmentMode");
            }
        }

        public bool IsInAlignmentMode {
            get {
                return _IsInAlignmentMode;
            }
            set {
                // Sends the attenuator first, then records the current divider, then sends the new
                // divider. If the attenuator call throws, the divider is neither saved nor sent.
                // The backing field is not set here; the poll loop derives it from the reported
                // attenuator.
                if (IsInAlignmentMode == value)
                    return;

                try {
                    LaserService.SetAttenuatorPercentage(value ? AlignmentModeAttenuatorPercentage : 100);

                    if (value) {
                        _PPValueBeforeAlignmentMode = FullState.PulsePickerDivider;
                    }

                    LaserService.SetPulsePickerDivider(value ? AlignmentModePPValue : _PPValueBeforeAlignmentMode);
                } catch { }

                OnPropertyChanged("IsInAlignmentMode");
            }
        }

        /// <summary>
        /// Compared against the server's reported version on the first poll after a connection.
        /// </summary>
        private System.Version _MinVersionForExtraLaserControls = new Version(1, 93, 0);

        private bool _IsServerVersionV2 = false;
        public bool IsServerVersionV2 {
            get {
                return this._IsServerVersionV2;
            }
            // For example, a server version "1.92.5" gives false and "1.93.0" gives true.
            set {
                if (this._IsServerVersionV2 == value)
                    return;

                this._IsServerVersionV2 = value;
                this.OnPropertyChanged("IsServerVersionV2");
            }
        }

        private bool _IsConnected = false;
        public bool IsConnected {
            get {
                return this._IsConnected;
            }
            // Follows FullState.IsConnected and is forced to false when a poll throws. It stays
            // unchanged while the services are not connected.
            private set {
                if (this._IsConnected == value)
                    return;
                this._IsConnected = value;
                this.OnPropertyChanged("IsConnected");
            }
        }

        #endregion

        #region Setting Methods

        /// <summary>
        /// While true, the PPDividers handlers neither initialize entries nor save, so loading
        /// cannot overwrite the preferences it is reading.
        /// </summary>
        private bool _IsInSetup;

        /// <summary>
        /// load last saved values
        /// </summary>
        void SetupFromUserPreferences() {
            // Must be set before Clear, because Clear raises CollectionChanged, which would
            // otherwise save an empty divider list.
            _IsInSetup = true;
            this.PPDividers.Clear();
            // Null entries are dropped and only their Divider values are kept.
            var settings = this.SettingsProvider.GetOutputControlPreferences().LaserControlPPDividers.Where(x => x != null).Select(x => x.Divider).ToList();


            // When nothing is stored, the defaults are 1, 10 and 100.
            if (settings.Count() == 0)
                settings.AddRange(new List<int>() { 1, 10, 100 });

            // Access keys start at "3": with the defaults, 1 gets "3", 10 gets "4" and 100 gets
            // "5".
            settings.Select((x, index) => new PPDividerEntry(x, accessKey: (index + 3).ToString(), setAction: y => this.SetPP(y))).ToList().ForEach(x => this.PPDividers.Add(x));



            // These are written to the fields or private wrappers so that no SaveSettings runs
            // during loading. The attenuator value bypasses the 1 to 100 check in the public
            // setter.
            _AlignmentModeAttenuatorPercentage = this.SettingsProvider.GetOutputControlPreferences().LaserAdjustmentModeTransmittance;
            _ShowLaserStatusIndicator = this.SettingsProvider.GetOutputControlPreferences().ShowLaserStatusIndicator;
            _AlignmentModePPValue = this.SettingsProvider.GetOutputControlPreferences().AlignmentModePPValue;
            _IsInSetup = false;
        }

        /// <summary>
        /// track when settings are changed to save them
        /// </summary>
        private void PPDividers_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e) {
            if (_IsInSetup)
                return;
            // Only Divider edits are persisted; other item property changes are ignored.
            if (e.PropertyName == "Divider") {
                SaveSettings();
            }
        }

        /// <summary>
        /// track changes to save them
        /// </summary>
        private void PPDividers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
            if (_IsInSetup)
                return;

            // Entries added after setup arrive uninitialized. They get an empty access key and the
            // divider action, which makes SaveSettings include them. Every other action, such as
            // Remove or Reset, also saves.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add) {
                foreach (var x in e.NewItems.Cast<PPDividerEntry>().ToList()) {
                    if (x != null && !x.IsInitialized) {
                        x.Initialize(x.Divider, "", y => this.SetPP(y));
                    }
                }
            }
            SaveSettings();
        }

        /// <summary>
        /// saves current configuration of this control in the user preferences 
        /// </summary>
        private void SaveSettings() {
            // Reads the current preference object and overwrites only these four fields, so other
            // stored preferences keep their values. Uninitialized or null dividers are left out.
            var settings = SettingsProvider.GetOutputControlPreferences();
            settings.LaserAdjustmentModeTransmittance = AlignmentModeAttenuatorPercentage;
            settings.AlignmentModePPValue = AlignmentModePPValue;
            settings.LaserControlPPDividers = this.PPDividers.Where(x => x != null && x.IsInitialized).ToList();
            settings.ShowLaserStatusIndicator = ShowLaserStatusIndicator;
            SettingsProvider.SaveOutputControlPreferences(settings);
        }

        #endregion

        #region Notify-Commands

        /// <summary>
        /// Assigned by PostSharpCommandBinder.BindCommands in the constructor.
        /// </summary>
        [PostSharpCommand]
        public ICommand ClosePulsePickerCommand { get; private set; }

        [PostSharpCommand]
        public ICommand OpenPulsePickerCommand { get; private set; }

        [PostSharpCommand]
        public ICommand UpdateSettingsMenuCommand { get; private set; }

        [PostSharpCommand]
        public ICommand GoToStandbyCommand { get; private set; }

        [PostSharpCommand]
        public ICommand ExecutePresetCommand { get; private set; }

        [PostSharpCommand]
        public ICommand GetDefaultLasersCommand { get; private set; }

        [PostSharpCommand]
        public ICommand GetLasersByIPCommand { get; private set; }

        [PostSharpCommand]
        public ICommand SetupNewLaserCommand { get; private set; }

        /// <summary>
        /// update settings menu
        /// </summary>
        public void UpdateSettingsMenu() {
            // Reloads presets and empties the laser list, so the user has to search again before
            // choosing a laser.
            this.UpdatePresets();
            this.AvailableLasers.Clear();
        }

        /// <summary>
        /// set laser to standby mode
        /// </summary>
        public void GoToStandby() {

            try {
                LaserService.GoToStandby();
            } catch {
                // already reported in service
            }
        }

        /// <summary>
        /// execute selected preset
        /// </summary>
        public void ExecutePreset() {

            try {
                // If no preset is selected, the resulting exception is caught by the same handler.
                LaserService.ExecutePreset(this.SelectedPreset.PresetIndex);
            } catch {
                // already reported in service
            }
        }

        /// <summary>
        /// get default lasers
        /// </summary>
        public async void GetDefaultLasers() {

            try {
                // The result replaces AvailableLasers via UpdateLaserCollection, which also
                // preselects the first laser.
                List<LaserControlConfiguration> availableLasers = LaserService.GetDefaultLasers();

                this.UpdateLaserCollection(availableLasers);
            } catch {
                // already reported in service
            }
        }

        /// <summary>
        /// get lasers by ip
        /// </summary>
        public async void GetLasersByIP() {

            try {
                // Searches at CustomLaserIP; errors leave the previous list in place.
                List<LaserControlConfiguration> availableLasers = LaserService.GetLasersByIP(this.CustomLaserIP);

                this.UpdateLaserCollection(availableLasers);
            } catch {
                // already reported in service
            }
        }

        /// <summary>
        /// update collection of available lasers
        /// </summary>
        /// <param name="availableLasers"></param>
        private void UpdateLaserCollection(List<LaserControlConfiguration> availableLasers) {
            // Clearing first means the sync helper adds every returned laser as a new entry. The
            // match compares address and controller type.
            this.AvailableLasers.Clear();
            CollectionSyncHelpers.UpdateCollectionDispatch(
                this.AvailableLasers,
                availableLasers,
                source => new RemoteLaserEntry(source),
                (target, source) => target.IPAddress == source.Address && target.LaserControllerType == source.Type,
                null,
                null);

            if (this.AvailableLasers.Count != 0) {
                // Set through the private wrapper, which raises SelectedLaser without the public
                // setter's equality check; an empty result clears the selection.
                this._SelectedLaser = this.AvailableLasers.First();
            } else {
                this._SelectedLaser = null;
            }
        }

        /// <summary>
        /// Set up connection with selected laser
        /// </summary>
        public async void SetupNewLaser() {

            try {
                if (this.SelectedLaser != null) {
                    // Sends the chosen address and type. Presets are reloaded one second later on
                    // a background task, because the server switches lasers after this call
                    // returns.
                    LaserService.SetActiveLaserConfiguration(new LaserControlConfiguration { Address = this.SelectedLaser.IPAddress, Type = this.SelectedLaser.LaserControllerType });

                    Task.Factory.StartNew(async () => {
                        await Task.Delay(1000);
                        this.UpdatePresets();
                    });
                }
            } catch {
                // response already reported in service
            }
        }

        /// <summary>
        /// Sets Pulse Picker divider 
        /// </summary>
        private void SetPP(PPDividerEntry entry) {

            try {
                // Sends the divider to the laser; if that call throws, the following call is
                // skipped.
                LaserService.SetPulsePickerDivider(entry.Divider);
                this.SetPP(entry.Divider);
            } catch {
                // response already reported in service
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// The order matters: it subscribes to device changes, wires the PPDividers handlers before
        /// any setup fills the collection, binds the commands, and then starts polling. Preferences
        /// are loaded only in the subscription callback.
        /// </summary>
        public LaserControlViewModel(ServicesProvider servicesProvider, IDeviceUserPreferencesProvider settingsProvider) {
            this.Services = servicesProvider;
            this.SettingsProvider = settingsProvider;

            this.Services.ConnectedDeviceSerialNumberChanged.Subscribe(x => {
                this.SetupFromUserPreferences();
                this.IsFirstUpdate = true; 
            });

            this.PPDividers.CollectionChanged += this.PPDividers_CollectionChanged;
            this.PPDividers.ItemPropertyChanged += this.PPDividers_ItemPropertyChanged;
            PostSharpCommandBinder.BindCommands(this);

            this.RefreshAsync(this._CloseCTS.Token);
        }
        #endregion

        /// <summary>
        /// schedules the periodic refresh of the FullState and Presets
        /// </summary>
        private void RefreshAsync(CancellationToken cancellationToken) {
            // Each round waits ServerPollPeriod and then polls only if the services report a
            // connection. Property notifications are therefore raised on a background thread.
            Task.Factory.StartNew(async () => {
                while (!cancellationToken.IsCancellationRequested) {
                    await Task.Delay(this.ServerPollPeriod, cancellationToken);
                    if (this.Services.IsConnected) {
                        try {
                            if (this.IsFirstUpdate) {
                                // Runs once per connection. IsFirstUpdate is cleared only after
                                // the version parses, so a failure sets IsConnected to false and
                                // retries on the next poll.
                                this.IsServerVersionV2 = Version.Parse(this.Services.GeneralInformationService.GetServerVersion()) >= this._MinVersionForExtraLaserControls;
                                this.IsFirstUpdate = false;
                            }

                            this.FullState = this.Services.LaserService.GetStatus();
                            this.IsConnected = this.FullState.IsConnected;

                            if (this.IsConnected) {
                                this.LaserState = FullState.ActualStatus;
                                // These are private wrappers, so mirroring the laser never sends
                                // commands back to it.
                                this._IsOutputEnabled = FullState.IsOutputEnabled;
                                // Adds 0.9 of tolerance: with a threshold of 15, a reported 15.9
                                // counts as alignment mode and 16 does not.
                                this._IsInAlignmentMode = FullState.AttenuatorPercentage <= this.AlignmentModeAttenuatorPercentage + 0.9; // hysteresis cause of rounding on the server

                                if (DateTime.Now - LastPresetUpdateTime > PresetUpdatePeriod)
                                    this.UpdatePresets();

                                // Each divider entry is told the laser's actual divider.
                                foreach (var x in this.PPDividers)
                                    x.LetMeKnowActualDivider(FullState.PulsePickerDivider);
                            }
                        } catch (Exception) {
                            this.IsConnected = false;
                            // error reporting in status-display
                        }
                    }
                }
            }).ContinueWith(task => Utils.exceptionLogger.logException(task.Exception.Flatten()), TaskContinuationOptions.OnlyOnFaulted);
        }


        /// <summary>
        /// update stored presets, remember it for LastPresetUpdateTime
        /// </summary>
        private void UpdatePresets() {

            try {
                var _presetData = LaserService.GetPresets();

                // A selected index of -1 gets a synthetic entry with index -1, so the selection
                // lookup below can find a match.
                if (FullState.SelectedPresetIndex == -1) {
                    _presetData.Add(new GeneralPreset() { Name = "Last used parameters", PresetIndex = -1 });
                }

                // The timestamp is set only after GetPresets succeeds, so a failed load is retried
                // on the next poll.
                LastPresetUpdateTime = DateTime.Now;
                UpdatePresetCollection(_presetData);

                if (this.Presets.Count != 0) {
                    // First throws if no preset has the selected index; the catch then leaves the
                    // previous selection unchanged.
                    this._SelectedPreset = this.Presets.First(x => x.PresetIndex == FullState.SelectedPresetIndex);
                }
            } catch {
                // no info to present
            }
        }

        /// <summary>
        /// update collection of stored presets
        /// </summary>
        private void UpdatePresetCollection(List<GeneralPreset> _presetData) {
            // Entries are matched by PresetIndex. Matches are updated in place by the last
            // delegate, and unmatched sources are wrapped in a new PresetEntry.
            CollectionSyncHelpers.UpdateCollectionDispatch(
                this.Presets,
                _presetData,
                source => new PresetEntry(source),
                (target, source) => PresetEqualityChecker(target, source),
                null,
                (target, source) => {
                    target.Name = source.Name;
                    target.AttenuatorPercentage = source.AttenuatorPercentage;
                    target.Power = source.Power;
                    target.PPDivider = source.PPDivider;
                    target.PulseEnergyMicroJoules = source.PulseEnergyMicroJoules;
                    target.RepetitionRate = source.RepetitionRate;
                    target.PresetIndex = source.PresetIndex;
                    target.IsCurrentlyActive = source.IsCurrentlyActive;
                });

            // The synced collection is replaced by a copy sorted by PresetIndex, so the -1 entry
            // comes first. The next sync works on this copy.
            Presets = new FullyObservableCollection<PresetEntry>(Presets.OrderBy(x => x.PresetIndex));
        }

        /// <summary>
        /// checker for the equality in the generic UpdateCollection method 
        /// </summary>
        private bool PresetEqualityChecker(PresetEntry target, GeneralPreset source) {
            // A null on either side counts as no match, so the sync helper treats the source as a
            // new preset.
            if (target == null || source == null)
                return false;
            return target.PresetIndex == source.PresetIndex;
        }
    }
}
