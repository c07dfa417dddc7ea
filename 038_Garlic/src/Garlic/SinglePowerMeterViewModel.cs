/*
 * Mirrors one power meter's readings as bindable state for a WPF view, raising change
 * notifications so bindings refresh. Data arrives through NewDataAvailable, which copies each
 * snapshot into properties and keeps the power-lock data only when it targets this meter's Index.
 * When logging is enabled, it also appends each reading to a data logger. The public power-lock
 * setters forward requests to the feedback service instead of storing values, and the stored
 * values change only when a later snapshot reports them. The constructor subscribes to the shared
 * settings object so that changes in the global access level re-raise AccessLevelOk.
 */
using Mint.Sensing;
using Mint.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Utils;

namespace Garlic
{
    using PostSharp.Patterns.Xaml;
    
    [DependencyObjectAspect]
    public class SinglePowerMeterViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public SinglePowerMeterViewModel(IPowerFeedbacksService powerFeedbacksService)
        {
            this.PowerFeedbacksService = powerFeedbacksService;
            // The subscription lets Default_PropertyChanged re-raise AccessLevelOk when the global
            // access level changes, because that property is computed and has no setter to notify
            // on its own.
            GlobalStuff.Default.PropertyChanged += Default_PropertyChanged;
            PostSharpCommandBinder.BindCommands(this);
        }

        private MeasuredOutputValue _LastMeasuredValue = new MeasuredOutputValue();
        /// <summary>
        /// Private wrapper that holds the snapshot. It compares with object.Equals, so an equal
        /// snapshot raises nothing; otherwise it notifies LastMeasured and IsNameSameAsInteraction,
        /// which both depend on it.
        /// </summary>
        private MeasuredOutputValue _LastMeasured
        {
            get => _LastMeasuredValue;
            set
            {
                if (object.Equals(_LastMeasuredValue, value))
                    return;
                _LastMeasuredValue = value;
                OnPropertyChanged(nameof(LastMeasured));
                OnPropertyChanged(nameof(IsNameSameAsInteraction));
                OnPropertyChanged(nameof(_LastMeasured));
            }
        }

        bool _IsLastMeasuredLatched;
        public bool IsLastMeasuredLatched { get => _IsLastMeasuredLatched; private set { if (_IsLastMeasuredLatched == value) return; _IsLastMeasuredLatched = value; OnPropertyChanged(); } }

        bool _IsReferenceOnly;
        public bool IsReferenceOnly { get => _IsReferenceOnly; private set { if (_IsReferenceOnly == value) return; _IsReferenceOnly = value; OnPropertyChanged(); } }

        int _RequiredAccessLevel;
        public int RequiredAccessLevel { get => _RequiredAccessLevel; private set { if (_RequiredAccessLevel == value) return; _RequiredAccessLevel = value; OnPropertyChanged(nameof(AccessLevelOk)); OnPropertyChanged(); } }

        bool _IsTooLowWarningActive;
        public bool IsTooLowWarningActive { get => _IsTooLowWarningActive; private set { if (_IsTooLowWarningActive == value) return; _IsTooLowWarningActive = value; OnPropertyChanged(); } }

        /// <summary>
        /// Computed on each read. For example, a global level of 2 against a required level of 3
        /// gives false.
        /// </summary>
        public bool AccessLevelOk => GlobalStuff.Default.AccessLevel >= RequiredAccessLevel;

        PowerMeterPurposeEnum _Purpose;
        public PowerMeterPurposeEnum Purpose { get => _Purpose; private set { if (_Purpose == value) return; _Purpose = value; OnPropertyChanged(nameof(IsForBeamAlignment)); OnPropertyChanged(); } }

        public bool IsForBeamAlignment => Purpose == PowerMeterPurposeEnum.AlignBeam;
        public MeasuredOutputValue LastMeasured { get=> _LastMeasured; private set {
                if (Equals(LastMeasured, value))
                    return;
                _LastMeasured = value;
                OnPropertyChanged(nameof(IsNameSameAsInteraction));
                OnPropertyChanged(nameof(LastMeasured));
            }
        }


        // Just for attached power locks
        PowerFeedbackData _LastPowerLockData = null;
        /// <summary>
        /// IsPowerLockEnabled checks this value before it allows enabling.
        /// </summary>
        public PowerFeedbackData LastPowerLockData { get => _LastPowerLockData; private set { if (Equals(_LastPowerLockData, value)) return; _LastPowerLockData = value; OnPropertyChanged(); } }
        private IPowerFeedbacksService PowerFeedbacksService { get; }

        private void Default_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GlobalStuff.Default.AccessLevel)) OnPropertyChanged(nameof(AccessLevelOk));
        }

        public void NewDataAvailable(PowerMeterData source, PowerFeedbackData optionalAttachedPowerLock)
        {
            // A lock that belongs to another meter is discarded. For example, with Index 1 and a
            // lock for meter 0, the lock becomes null, AttachedPowerLockIndex becomes -1 and
            // HasAttachedPowerLock turns false.
            if (optionalAttachedPowerLock != null && optionalAttachedPowerLock.PowerMeterIndex != Index) optionalAttachedPowerLock = null;
            LastPowerLockData = optionalAttachedPowerLock;
            if (optionalAttachedPowerLock != null)
            {
                // Writes the private backing properties instead of the public setters, so incoming
                // state is shown without being sent back to the service; the private setters still
                // notify the public names.
                _PowerLockSetpoint = optionalAttachedPowerLock.Setpoint;
                _IsPowerLockEnabled = optionalAttachedPowerLock.IsActive;
            }
            AttachedPowerLockIndex = optionalAttachedPowerLock == null ? -1 : optionalAttachedPowerLock.Index;
            // A latched meter whose current reading is invalid shows its last valid reading; in
            // every other case the current reading is shown.
            LastMeasured = source.IsLastValidLatched && !source.LastMeasured.IsValid ? source.LastValidMeasured : source.LastMeasured;
            IsLastMeasuredLatched = source.IsLastValidLatched;
            Name = source.Name;
            Units = source.Units;
            RequiredAccessLevel = source.RequiredAccessLevel;
            Purpose = source.Purpose;
            IsReferenceOnly = source.IsReferenceOnly;
            IsTooLowWarningActive = source.IsTooLowWarningActive;
            if (IsLoggingEnabled)
            {
                // Logs source.LastMeasured rather than the displayed latched value. For beam
                // alignment, the value logged is the percentage of the expected value; the second
                // column is 1 when the reading is valid and 0 otherwise, matching the two columns
                // created in StartLogging.
                var showValue = IsForBeamAlignment ? source.LastMeasured.AsExpectedValueInPercents : source.LastMeasured.Value;
                Logger.newDataArrived(DateTime.Now, new double[] { showValue, source.LastMeasured.IsValid ? 1 : 0 });
            }
        }

        string _Name = "";
        public string Name { get => _Name; set { if (string.Equals(_Name, value, StringComparison.Ordinal)) return; _Name = value; OnPropertyChanged(nameof(IsNameSameAsInteraction)); OnPropertyChanged(); } }

        string _Units = "mW";
        public string Units { get => _Units; set { if (string.Equals(_Units, value, StringComparison.Ordinal)) return; _Units = value; OnPropertyChanged(); } }

        int _Index;
        public int Index { get => _Index; set { if (_Index == value) return; _Index = value; OnPropertyChanged(); } }

        /// <summary>
        /// Re-raised both when the snapshot changes and when Name changes, because it depends on
        /// both.
        /// </summary>
        public bool IsNameSameAsInteraction => LastMeasured.Interaction == Name;

        DataLogViewer.dataLogger _Logger = null;
        public DataLogViewer.dataLogger Logger { get => _Logger; set { if (Equals(_Logger, value)) return; _Logger = value; OnPropertyChanged(); } }

        bool _IsLoggingEnabledValue = false;
        private bool _IsLoggingEnabled { get => _IsLoggingEnabledValue;
            set
            {
                if (_IsLoggingEnabledValue == value) return;
                _IsLoggingEnabledValue = value;
                OnPropertyChanged(nameof(IsLoggingEnabled));
                OnPropertyChanged(nameof(_IsLoggingEnabled));
            }
        }
        /// <summary>
        /// Setting this to true starts a fresh log file; setting it to false stops the logger but
        /// keeps the Logger reference, so ShowLogsGraph can still open the last file.
        /// </summary>
        public bool IsLoggingEnabled
        {
            get => _IsLoggingEnabled;
            set
            {
                if (IsLoggingEnabled == value) return;
                _IsLoggingEnabled = value;
                if (value) StartLogging();
                if (!value) Logger?.stop();
                OnPropertyChanged();
            }
        }

        [PostSharpCommand]public ICommand ShowLogsGraphCommand { get; private set; }
        [PostSharpCommand]public ICommand ShowExtraControlsCommand { get; private set; }

        [PostSharpCommand] public ICommand SetCurrentPowerAsPowerLockSetpointCommand { get; private set; }

        /// <summary>
        /// -1 is the marker for no lock attached, and NewDataAvailable sets it whenever the
        /// snapshot's lock is missing or belongs to another meter.
        /// </summary>
        public bool HasAttachedPowerLock => AttachedPowerLockIndex != -1;
        int _AttachedPowerLockIndex = -1;
        private int AttachedPowerLockIndex { get => _AttachedPowerLockIndex; set { if (_AttachedPowerLockIndex == value) return; _AttachedPowerLockIndex = value; OnPropertyChanged(nameof(HasAttachedPowerLock)); OnPropertyChanged(); } }

        private double _PowerLockSetpointValue;
        private double _PowerLockSetpoint
        {
            get => _PowerLockSetpointValue;
            set
            {
                if (_PowerLockSetpointValue == value) return;
                _PowerLockSetpointValue = value;
                OnPropertyChanged(nameof(PowerLockSetpoint));
                OnPropertyChanged(nameof(_PowerLockSetpoint));
            }
        }
        /// <summary>
        /// The setter stores nothing. It asks the service to change the setpoint, and the getter
        /// keeps returning the old value until a later snapshot writes _PowerLockSetpoint. The
        /// change event makes bindings re-read that old value in the meantime.
        /// </summary>
        public double PowerLockSetpoint
        {
            get => _PowerLockSetpoint;
            set
            {
                if (PowerLockSetpoint == value) return;
                SetPowerLockSetpoint(value);
                OnPropertyChanged();
            }
        }

        private bool _IsPowerLockEnabledValue;
        private bool _IsPowerLockEnabled
        {
            get => _IsPowerLockEnabledValue;
            set
            {
                if (_IsPowerLockEnabledValue == value) return;
                _IsPowerLockEnabledValue = value;
                OnPropertyChanged(nameof(IsPowerLockEnabled));
                OnPropertyChanged(nameof(_IsPowerLockEnabled));
            }
        }
        public bool IsPowerLockEnabled
        {
            get => _IsPowerLockEnabled;
            set
            {
                if (IsPowerLockEnabled == value) return;
                // Enabling is requested only when the attached lock reports a valid setpoint,
                // while disabling is always requested. When a request is skipped, the raised event
                // makes a bound control re-read the unchanged state and revert.
                if (LastPowerLockData?.HasValidSetpoint == true || !value) SetPowerLockEnabledDisabled(value);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Does nothing when no lock is attached, because AttachedPowerLockIndex would then be -1.
        /// </summary>
        void SetPowerLockEnabledDisabled(bool enabled)
        {
            if (!HasAttachedPowerLock) return;
            PowerFeedbacksService.IsFeedbackEnabled(AttachedPowerLockIndex, enabled);
        }

        /// <summary>
        /// Asks the service to adopt the present reading of the attached lock as its setpoint; the
        /// new value appears only when a later snapshot reports it.
        /// </summary>
        public void SetCurrentPowerAsPowerLockSetpoint()
        {
            if (!HasAttachedPowerLock) return;
            PowerFeedbacksService.CurrentAsSetpoint(AttachedPowerLockIndex);
        }
        /// <summary>
        /// Reached only from the PowerLockSetpoint setter; it does nothing when no lock is
        /// attached.
        /// </summary>
        void SetPowerLockSetpoint(double value)
        {
            if (!HasAttachedPowerLock) return;
            PowerFeedbacksService.Setpoint(AttachedPowerLockIndex, value);
        }

        public void ShowLogsGraph()
        {
            if (Logger != null)
            {
                // Opens the logger's current file in a single-chart viewer with file watching off,
                // and passes the logger itself as the change notifier so the chart can follow new
                // data.
                var window = new SimpleMetroWindow(DataLogViewer.DataLogViewerFactory.CreateViewType_A(new DataLogViewer.CreationOptions(Logger.CurrentLogFileName) { FileChangedNotifier = Logger, MaxNumberOfCharts = 1, IsFileWatchEnabled = false }).GUI);
                window.Title = Name;
                window.SetNonResizing();
                window.Show();
                window.Activate();
            }
        }

        public void ShowExtraControls()
        {
            // The popup shares this view model as its DataContext, so its bindings act on the same
            // meter and lock state.
            var v = new SinglePowerMeterExtraView() { DataContext = this };
            popUpControl.showControl(v);
        }

        void StartLogging()
        {
            // Any earlier logger is stopped before it is replaced, so only one logger per meter is
            // left running.
            if (Logger != null) Logger.stop();
            var dir = Path.Combine(GlobalStuff.ExecutableDirectory, "Logs", "Power");
            System.IO.Directory.CreateDirectory(dir);
            // The file is named after Name, or after "UnTitled" plus Index when Name is blank, for
            // example "UnTitled2". It uses a 1000 ms span and two columns matching the values
            // written in NewDataAvailable.
            Logger = new DataLogViewer.AveragingDataLogger(dir, "powerData",
                string.IsNullOrWhiteSpace(Name) ? "UnTitled" + Index : Name,
                TimeSpan.FromMilliseconds(1000), new List<string>() { "Power(mW)", "IsMeasuring" });
            // The new file is started immediately, so ShowLogsGraph can open it even before any
            // data arrives.
            Logger.startNewFile(false);
        }
    }
}
