using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Timer = System.Timers.Timer;

namespace EvmeVia.Cameras.GUI
{
    /// <summary>
    /// Class that handles logging beam profiler measurements at predefined time intervals
    /// </summary>
    public class DataLogging: INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Camera view model
        /// </summary>
        CameraViewModel cameraViewModel;
        /// <summary>
        /// Overridden device name
        /// </summary>
        string overridedDeviceName;
        /// <summary>
        /// Indicates whether logging is enabled
        /// </summary>
        bool isEnabled;
        /// <summary>
        /// Time interval between logs
        /// </summary>
        int timeInterval;
        /// <summary>
        /// Logs folder
        /// </summary>
        string logsFolder;
        /// <summary>
        /// Logging thread
        /// </summary>
        Timer loggingTask;

        /// <summary>
        /// Informs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Invokes <see cref="PropertyChanged"/> event whenever a property value is changed.
        /// </summary>
        /// <param name="propertyName">Name of the property, which raised the event.</param>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Logs formats collection
        /// </summary>
        public class LogsFormat
        {
            /// <summary>
            /// Name of the format
            /// </summary>
            public string Name { get; set; }
        }

        /// <summary>
        /// Logs formats
        /// </summary>
        ObservableCollection<LogsFormat> logsFormats = new ObservableCollection<LogsFormat>();
        /// <summary>
        /// Current logging format
        /// </summary>
        LogsFormat currentLogsFormat;

        /// <summary>
        /// Logging mutex (to ensure that the previous log is finished before event the next one log is started)
        /// </summary>
        Mutex writeToLogsMutex = new Mutex();

        /// <summary>
        /// Logging data class constructor
        /// </summary>
        /// <param name="cvm">Camera view model</param>
        /// <param name="logsFolder">Logging stinations folder</param>
        /// <param name="timeInterval">Logging time interval</param>
        /// <param name="overridedDeviceName">Overridden camera name (preferred to use default)</param>
        public DataLogging(CameraViewModel cvm, string logsFolder, 
            int timeInterval = 200, string overridedDeviceName = null)
        {
            // The properties are set before the timer is created because StartLoggingRoutine reads
            // TimeInterval once, when it builds the timer.
            CameraViewModel = cvm;
            LogsFolder = logsFolder;
            // Interval in milliseconds. It has a private setter and is read only when the timer is
            // created, so it stays fixed for the life of this object. A System.Timers.Timer
            // rejects zero or negative intervals, so such a value makes this constructor throw.
            TimeInterval = timeInterval;
            OverridedDeviceName = overridedDeviceName;
            // This must run before the timer starts, so CurrentLogsFormat is set before the first
            // tick reads it.
            ConfigureLoging();
            // The timer starts ticking at once, but nothing is written until IsEnabled is set
            // true, since it starts out false.
            StartLoggingRoutine();
        }

        /// <summary>
        /// Disposable object pattern
        /// </summary>
        public void Dispose()
        {
            // This only stops further ticks. It does not wait for a tick that is already running.
            StopLoggingRoutine();
        }

        /// <summary>
        /// Camera view model
        /// </summary>
        CameraViewModel CameraViewModel
        {
            get => this.cameraViewModel;
            set
            {
                if (Equals(this.cameraViewModel, value))
                    return;

                this.cameraViewModel = value;
                // DeviceName is derived from the camera view model, so its change is raised as
                // well.
                OnPropertyChanged(nameof(DeviceName));
                OnPropertyChanged(nameof(CameraViewModel));
            }
        }

        /// <summary>
        /// Override camera name, if not set — camera name is received from the camera view model
        /// </summary>
        public string OverridedDeviceName
        {
            get => this.overridedDeviceName;
            set
            {
                if (string.Equals(this.overridedDeviceName, value, StringComparison.Ordinal))
                    return;

                this.overridedDeviceName = value;
                OnPropertyChanged(nameof(DeviceName));
                OnPropertyChanged(nameof(OverridedDeviceName));
            }
        }

        /// <summary>
        /// Camera (device) name. By default, its constructed from <see cref="CameraViewModel.Alias"/> or by concatenating 
        /// <see cref="CameraViewModel.Camera.Vendor"/>, 
        /// <see cref="CameraViewModel.Camera.Model"/> and 
        /// <see cref="CameraViewModel.Camera.SerialNumber"/>, if alias is not set.
        /// </summary>
        public string DeviceName
        {
            get
            {
                // Any non-null override wins, including an empty string.
                if (OverridedDeviceName != null)
                    return OverridedDeviceName;

                if (CameraViewModel == null)
                    return "nocamera";

                if (!string.IsNullOrEmpty(this.CameraViewModel.Alias))
                    return this.CameraViewModel.Alias;

                // For example, vendor "Acme", model "X1" and serial "42" give "Acme_X1_42".
                return this.CameraViewModel.Camera.Vendor + "_" +
                    this.CameraViewModel.Camera.Model + "_" +
                    this.CameraViewModel.Camera.SerialNumber;
            }
        }

        /// <summary>
        /// Indicates, whether logging is enabled
        /// </summary>
        public bool IsEnabled
        {
            get => this.isEnabled;
            set {
                if (this.isEnabled == value)
                    return;

                // LogMeasurement also clears this flag from a timer thread, so PropertyChanged can
                // be raised off the UI thread.
                this.isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        /// <summary>
        /// Interval between logging times in milliseconds (approx.)
        /// </summary>
        public int TimeInterval
        {
            get => this.timeInterval;
            private set
            {
                if (this.timeInterval == value)
                    return;

                this.timeInterval = value;
                OnPropertyChanged(nameof(TimeInterval));
            }
        }

        /// <summary>
        /// Folder to write logs
        /// </summary>
        public string LogsFolder
        {
            get => this.logsFolder;
            set
            {
                if (string.Equals(this.logsFolder, value, StringComparison.Ordinal))
                    return;

                // The folder is read again on every tick, so a change takes effect from the next
                // log.
                this.logsFolder = value;
                OnPropertyChanged(nameof(LogsFolder));
            }
        }

        /// <summary>
        /// Collection of data log formats settings
        /// </summary>
        public ObservableCollection<LogsFormat> LogsFormats
        {
            get => this.logsFormats;
            set
            {
                if (Equals(LogsFormats, value))
                    return;

                this.logsFormats = value;
                OnPropertyChanged(nameof(LogsFormats));
            }
        }

        /// <summary>
        /// Currently selected logging format
        /// </summary>
        public LogsFormat CurrentLogsFormat
        {
            get => this.currentLogsFormat;
            set
            {
                if (Equals(this.currentLogsFormat, value))
                    return;

                this.currentLogsFormat = value;
                OnPropertyChanged(nameof(CurrentLogsFormat));
            }
        }

        /// <summary>
        /// Configures logging settings
        /// </summary>
        private void ConfigureLoging()
        {
            // Configure logs format
            LogsFormats.Add(new LogsFormat { Name = "OPCPA" });
            // First() would throw on an empty collection. Exactly one format is added just above,
            // so it becomes the selected one.
            CurrentLogsFormat = LogsFormats.First();
        }

        /// <summary>
        /// Logging data mutex (to ensure that the previous log is finished before event the next one log is started)
        /// </summary>
        Mutex WriteToLogsMutex
        {
            get => this.writeToLogsMutex;
            set
            {
                if (Equals(this.writeToLogsMutex, value))
                    return;

                this.writeToLogsMutex = value;
                OnPropertyChanged(nameof(WriteToLogsMutex));
            }
        }

        /// <summary>
        /// Log current measurement data to file
        /// </summary>
        private void LogMeasurement()
        {
            // This is a non-blocking try. If the previous tick is still writing, this tick is
            // dropped, not queued. For example, with a 200 ms interval and a write that takes 350
            // ms, the tick at 400 ms is skipped.
            if(!WriteToLogsMutex.WaitOne(0))
                return;

            try
            {

            // The name is upper-cased, so "opcpa" and "OPCPA" select the same branch.
            switch (CurrentLogsFormat.Name.ToUpper())
            {
                // "DEFAULT" and unknown names write nothing, but they still fall through to the
                // release below.
                case "DEFAULT":
                    break;
                case "OPCPA":
                {
                    // A null folder is handled like a missing one.
                    var logFolder = LogsFolder ?? "";
                    // If the folder does not exist, logging switches itself off. The timer keeps
                    // running, but ticks do nothing until IsEnabled is set again.
                    if (Directory.Exists(logFolder))
                    {
                        // A new handler is created on every tick, keyed by the current folder and
                        // device name. A rename or folder change therefore applies from the next
                        // tick.
                        SyviMex.SylosLogHandler LogHandler = new SyviMex.SylosLogHandler(logFolder, DeviceName);

                        // A single timestamp is shared by all values, so they line up as one
                        // sample.
                        var timestamp = DateTime.Now;
                        // Positions and widths are converted from pixels to millimetres. For
                        // example, MeanX 400 px at 0.005 mm per pixel logs 2 mm.
                        LogHandler.LogMeasurementMaybeNewDataType("BeamPositionX", timestamp, CameraViewModel.BeamProfiler.MeanX * CameraViewModel.MillimetersPerCameraPixel);
                        LogHandler.LogMeasurementMaybeNewDataType("BeamPositionY", timestamp, CameraViewModel.BeamProfiler.MeanY * CameraViewModel.MillimetersPerCameraPixel);
                        LogHandler.LogMeasurementMaybeNewDataType("BeamWidthX", timestamp, CameraViewModel.BeamProfiler.SigmaX * CameraViewModel.MillimetersPerCameraPixel);
                        LogHandler.LogMeasurementMaybeNewDataType("BeamWidthY", timestamp, CameraViewModel.BeamProfiler.SigmaY * CameraViewModel.MillimetersPerCameraPixel);
                        LogHandler.LogMeasurementMaybeNewDataType("BeamWidthFwhmPrimary", timestamp, CameraViewModel.BeamProfiler.FwhmPrimary * CameraViewModel.MillimetersPerCameraPixel);
                        LogHandler.LogMeasurementMaybeNewDataType("BeamWidthFwhmSecondary", timestamp, CameraViewModel.BeamProfiler.FwhmSecondary * CameraViewModel.MillimetersPerCameraPixel);
                        // Angle, ellipticity and power are logged as the profiler reports them,
                        // with no pixel scaling.
                        LogHandler.LogMeasurementMaybeNewDataType("BeamAngle", timestamp, CameraViewModel.BeamProfiler.Phi);
                        LogHandler.LogMeasurementMaybeNewDataType("BeamEllipticity", timestamp, CameraViewModel.BeamProfiler.Ellipticity);
                        LogHandler.LogMeasurementMaybeNewDataType("BeamPower", timestamp, CameraViewModel.BeamProfiler.TotalPower);
                        // The offset from target is taken in pixels and then scaled. For example,
                        // MeanX 410 and TargetX 400 at 0.005 mm per pixel give 0.05 mm.
                        LogHandler.LogMeasurementMaybeNewDataType("BeamPositionDeltaX", timestamp, (CameraViewModel.BeamProfiler.MeanX - CameraViewModel.TargetX) * CameraViewModel.MillimetersPerCameraPixel);
                        LogHandler.LogMeasurementMaybeNewDataType("BeamPositionDeltaY", timestamp, (CameraViewModel.BeamProfiler.MeanY - CameraViewModel.TargetY) * CameraViewModel.MillimetersPerCameraPixel);
                    }
                    else
                        IsEnabled = false;
                    break;
                }
                default:
                    
                    break;
            }

            }
            finally
            {
                // This is reached on every branch after a successful acquire, so the next tick can
                // take the mutex.
                WriteToLogsMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Start logging at specified time interval
        /// </summary>
        internal void StartLoggingRoutine()
        {
            // Elapsed fires on thread-pool threads, not the UI thread. With AutoReset it repeats
            // every interval until stopped.
            loggingTask = new Timer(TimeInterval);
            loggingTask.Elapsed += LoggingTimer_Elapsed;
            loggingTask.AutoReset = true;
            loggingTask.Enabled = true;
        }

        /// <summary>
        /// Stop logging
        /// </summary>
        internal void StopLoggingRoutine()
        {
            // This does nothing if the timer was never created.
            loggingTask?.Stop();            
        }

        /// <summary>
        /// Invoked every <see cref="TimeInterval"/> milliseconds
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LoggingTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The flag is checked on every tick, so enabling and disabling need no timer restart.
            if(IsEnabled)
                LogMeasurement();
        }
    }
}
