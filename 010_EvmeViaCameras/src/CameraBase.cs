/*
 * Abstract base for a camera device. It copies identity from a CameraInfo, exposes connection,
 * exposure, gain, ROI, binning, acquisition and pixel-statistics state as properties that raise
 * PropertyChanged, and keeps a small bounded queue of recent frames. Initialize and
 * DeInitialize/Dispose bracket a session with a marker file in the temp directory, so a second
 * instance for the same vendor, model and serial number finds the file and stays disconnected.
 * Writable front properties such as ExposureMs, GainExtended and PixelBinningExtended pass
 * requests to abstract Set* methods. The actual values come back through protected setters, which
 * is how derived classes publish state. Frames go in through QueueCameraFrame and come out in
 * arrival order through GetLastFrame.
 */
using EvmeVia.Cameras.Models;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeVia.Cameras
{
    public abstract partial class CameraBase : ICamera, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Copies the identity fields once; their private setters mean they cannot change
        /// afterwards. PixelSize takes the out value of TryGetPixelSize even when the lookup fails,
        /// so IsSensorSizeDetermined is the only record of whether that value came from a
        /// successful lookup.
        /// </summary>
        public CameraBase(CameraInfo cameraInfo)
        {
            Vendor = cameraInfo.Vendor;
            Model = cameraInfo.Model;
            SerialNumber = cameraInfo.SerialNumber;
            Id = cameraInfo.Id;
            IsVirtual = cameraInfo.IsVirtual;
            if (CameraUtils.TryGetPixelSize(cameraInfo, out var _pixelSize))
            {
                IsSensorSizeDetermined = true;
            }
            else
            {
                IsSensorSizeDetermined = false;
            }
            PixelSize = _pixelSize;
            // Field initializers have already run, so the queue exists here and draining it leaves
            // an empty queue.
            ClearCameraFrameQueue();
        }

        /// <summary>
        /// Built from the same three identity values and the same name pattern as IsLocked and
        /// Unlock, so all three refer to one file. For example, vendor "A", model "B" and serial
        /// "1" give "camera_A_B_1.lock" in the temp directory. If the pattern changes here, it must
        /// change in the other two places as well.
        /// </summary>
        private string LockFilePath => Path.Combine(Path.GetTempPath(), $"camera_{Vendor}_{Model}_{SerialNumber}.lock");

        /// <summary>
        /// File.Create creates the file, or truncates it if it already exists, and the stream is
        /// disposed at once so no handle stays open. The presence of the file is the whole lock. IO
        /// or permission exceptions reach the caller.
        /// </summary>
        public void Lock()
        {

            File.Create(LockFilePath).Dispose();
            Trace.WriteLine($"Lock file at {LockFilePath} created");
        }

        /// <summary>
        /// File.Delete does not throw when the file is absent, and every other exception is
        /// swallowed here. DeInitialize and Dispose can therefore both run without failing. The
        /// file is deleted whether or not this instance created it.
        /// </summary>
        public void Unlock()
        {
            try
            {
                File.Delete(Path.Combine(Path.GetTempPath(), $"camera_{Vendor}_{Model}_{SerialNumber}.lock"));
                Trace.WriteLine($"Lock file at {LockFilePath} deleted");
            }
            catch { }


        }

        /// <summary>
        /// IsConnecting stays true only for the duration of the check. If no lock file exists, this
        /// instance creates one and reports connected. If a file is already there, for example from
        /// another instance holding the same camera, IsConnected is set false and no lock is taken.
        /// </summary>
        public void Initialize()
        {
            
            IsConnecting = true;
            Trace.WriteLine($"Starting initalization of {Vendor} {Model} {SerialNumber} ");
            if (!IsLocked(Vendor, Model, SerialNumber))
            {
                Lock();
                IsConnected = true;
            }
            else
            {
                Trace.WriteLine($"Lock file at {LockFilePath} was found! Futher intialization is cancelled");
                IsConnected = false;
            }
            IsConnecting = false;
        }

        /// <summary>
        /// Removes only the lock file. IsConnected, acquisition state and the frame queue are left
        /// as they are.
        /// </summary>
        public void DeInitialize()
        {
            Unlock();
        }

        #region Fields

        public event PropertyChangedEventHandler PropertyChanged;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Starts with a fresh source. The setter compares with Equals, which is reference equality
        /// for this type, so it notifies only when a different source instance is assigned.
        /// </summary>
        protected CancellationTokenSource CancellationTokenSource
        {
            get => cancellationTokenSource;
            set
            {
                if (Equals(cancellationTokenSource, value)) return;
                cancellationTokenSource = value;
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CancellationToken cancellationToken;
        /// <summary>
        /// Holds the default token until a derived class assigns one. The == comparison on the
        /// struct decides whether a change is notified.
        /// </summary>
        protected CancellationToken CancellationToken
        {
            get => cancellationToken;
            set
            {
                if (cancellationToken == value) return;
                cancellationToken = value;
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string vendor;
        /// <summary>
        /// LockFilePath is computed from Vendor, Model and SerialNumber, so each of these three
        /// setters also raises a change for LockFilePath. Comparison is ordinal and case-sensitive.
        /// </summary>
        public string Vendor
        {
            get => vendor;
            private set
            {
                if (string.Equals(vendor, value, StringComparison.Ordinal)) return;
                vendor = value;
                OnPropertyChanged(nameof(LockFilePath));
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string model;
        public string Model
        {
            get => model;
            private set
            {
                if (string.Equals(model, value, StringComparison.Ordinal)) return;
                model = value;
                OnPropertyChanged(nameof(LockFilePath));
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string serialNumber;
        public string SerialNumber
        {
            get => serialNumber;
            private set
            {
                if (string.Equals(serialNumber, value, StringComparison.Ordinal)) return;
                serialNumber = value;
                OnPropertyChanged(nameof(LockFilePath));
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string id;
        /// <summary>
        /// Id is not part of the lock file name, so only its own change is raised.
        /// </summary>
        public string Id
        {
            get => id;
            private set
            {
                if (string.Equals(id, value, StringComparison.Ordinal))
                    return;
                id = value;
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isConnected;
        /// <summary>
        /// Set by Initialize from the outcome of the lock check. Derived classes can also set it
        /// through the protected setter.
        /// </summary>
        public bool IsConnected
        {
            get => isConnected;
            protected set
            {
                if (isConnected == value) return;
                isConnected = value;
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isConnecting;
        public bool IsConnecting
        {
            get => isConnecting;
            protected set
            {
                if (isConnecting == value)
                    return;
                isConnecting = value;
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isVirtual;

        /// <summary>
        /// Copied from CameraInfo in the constructor and not changed afterwards by this class.
        /// </summary>
        public bool IsVirtual
        {
            get => isVirtual;
            private set
            {
                if (isVirtual == value) return;
                isVirtual = value;
                OnPropertyChanged();
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double pixelSize;
        /// <summary>
        /// Publicly settable, unlike most values here, so callers can overwrite the value taken
        /// from CameraUtils.
        /// </summary>
        public double PixelSize
        {
            get => pixelSize;
            set
            {
                if (pixelSize == value) return;
                pixelSize = value;
                OnPropertyChanged();
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int pixelBinning;
        /// <summary>
        /// PixelBinningExtended reads this value, so a change here also raises
        /// PixelBinningExtended, keeping bindings on either name current.
        /// </summary>
        public int PixelBinning
        {
            get => pixelBinning;
            protected set
            {
                if (pixelBinning == value)
                    return;
                pixelBinning = value;
                OnPropertyChanged(nameof(PixelBinningExtended));
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isBinningSupported;
        public bool IsBinningSupported
        {
            get => isBinningSupported;
            protected set
            {
                if (isBinningSupported == value) return;
                isBinningSupported = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Current x Axis starting position, in pixels
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int offsetX;
        public int OffsetX
        {
            get => offsetX;
            protected set
            {
                if (offsetX == value) return;
                offsetX = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Current y position, in pixels
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int offsetY;
        public int OffsetY
        {
            get => offsetY;
            protected set
            {
                if (offsetY == value) return;
                offsetY = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Current width of the camera image, in pixels
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int width;
        public int Width
        {
            get => width;
            protected set
            {
                if (width == value) return;
                width = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Current height of the camera image, in pixels
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int height;
        public int Height
        {
            get => height;
            protected set
            {
                if (height == value) return;
                height = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Maximum available width for the camera image, in pixels
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int maxWidth;
        public int MaxWidth
        {
            get => maxWidth;
            protected set
            {
                if (maxWidth == value) return;
                maxWidth = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Maximum available height for the camera image, in pixels
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int maxHeight;
        public int MaxHeight
        {
            get => maxHeight;
            protected set
            {
                if (maxHeight == value) return;
                maxHeight = value;
                OnPropertyChanged();
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isSensorSizeDetermined;
        /// <summary>
        /// Set only in the constructor in this code, from whether CameraUtils found a pixel size.
        /// </summary>
        public bool IsSensorSizeDetermined
        {
            get => isSensorSizeDetermined;
            protected set
            {
                if (isSensorSizeDetermined == value) return;
                isSensorSizeDetermined = value;
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double sensorHeight;
        public double SensorHeight
        {
            get => sensorHeight;
            protected set
            {
                if (sensorHeight == value) return;
                sensorHeight = value;
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double sensorWidth;
        public double SensorWidth
        {
            get => sensorWidth;
            protected set
            {
                if (sensorWidth == value) return;
                sensorWidth = value;
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isRoiAvalable = false;
        /// <summary>
        /// Defaults to false. Like IsRoiEnabled, it has a public setter and is not tied to
        /// RoiSettings by this class.
        /// </summary>
        public bool IsRoiAvalable
        {
            get => isRoiAvalable;
            set
            {
                if (isRoiAvalable == value) return;
                isRoiAvalable = value;
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isRoiEnabled = false;
        public bool IsRoiEnabled
        {
            get => isRoiEnabled;
            set
            {
                if (isRoiEnabled == value) return;
                isRoiEnabled = value;
                OnPropertyChanged();
            }
        }
        private RoiSettings _roiSettings = new RoiSettings();
        /// <summary>
        /// The setter compares references, so assigning the same object raises nothing. Changing
        /// StartX or EndX on the existing object raises nothing from this class either.
        /// </summary>
        public RoiSettings RoiSettings
        {
            get
            {
                return _roiSettings;
            }
            set
            {
                if (!ReferenceEquals(value, _roiSettings))
                {
                    _roiSettings = value;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Mutates the current RoiSettings in place to cover the full sensor, so no RoiSettings
        /// change is raised here. With MaxWidth 1920 and MaxHeight 1080 the range becomes (0,0) to
        /// (1920,1080). MaxWidth and MaxHeight must already be set, or the end point is 0.
        /// </summary>
        public virtual void ResetRoiRange()
        {
            RoiSettings.StartX = 0;
            RoiSettings.StartY = 0;
            RoiSettings.EndX = MaxWidth;
            RoiSettings.EndY = MaxHeight;
        }


        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double exposureRangeMin = 0;
        /// <summary>
        /// Derived by dividing the raw value by 1000. A raw minimum of 50 gives 0.05 here. All the
        /// Ms properties use this one factor.
        /// </summary>
        public double ExposureMsRangeMin => ExposureRangeMin / 1e3;
        /// <summary>
        /// Raises ExposureMsRangeMin as well, because that value is computed from this one.
        /// </summary>
        public double ExposureRangeMin
        {
            get => exposureRangeMin;
            protected set
            {
                if (exposureRangeMin == value) return;
                exposureRangeMin = value;
                OnPropertyChanged(nameof(ExposureMsRangeMin));
                OnPropertyChanged();
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double exposureRangeMax = 0;
        public double ExposureMsRangeMax => ExposureRangeMax / 1e3;
        public double ExposureRangeMax
        {
            get => exposureRangeMax;
            protected set
            {
                if (exposureRangeMax == value) return;
                exposureRangeMax = value;
                OnPropertyChanged(nameof(ExposureMsRangeMax));
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isExposureAutoAvailable;
        public bool IsExposureAutoAvailable
        {
            get => isExposureAutoAvailable;
            protected set
            {
                if (isExposureAutoAvailable == value) return;
                isExposureAutoAvailable = value;
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isExposureAuto;
        public bool IsExposureAuto
        {
            get => isExposureAuto;
            protected set
            {
                if (isExposureAuto == value) return;
                isExposureAuto = value;
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double exposure;
        /// <summary>
        /// The getter scales the stored raw exposure down by 1000. The setter never writes the
        /// field. It passes value × 1000 to SetExposure only when the value is inside the ms range,
        /// then always raises ExposureMs so bindings re-read the real value. For example, with a
        /// range of 0.01 to 1000 ms, 2000 is not sent and a bound control falls back to the current
        /// exposure. While both range bounds are still 0, only 0 passes the check.
        /// </summary>
        public double ExposureMs
        {
            get => exposure / 1e3;
            set
            {
                if (ExposureMs == value) return;

                if (value >= ExposureMsRangeMin && value <= ExposureMsRangeMax)
                    SetExposure(value * 1e3);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// This setter is the only place the stored exposure changes. It raises ExposureMs too, so
        /// a derived class that stores the camera's actual value here updates both views.
        /// </summary>
        public double Exposure
        {
            get => exposure;
            protected set
            {
                if (exposure == value) return;
                exposure = value;
                OnPropertyChanged(nameof(ExposureMs));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Receives the raw unit, which is the millisecond value multiplied by 1000 when called
        /// from ExposureMs.
        /// </summary>
        public abstract bool SetExposure(double exposure);

        public abstract bool SetAutoExposure(bool turnOn);

        private double gainRangeMin = 0;
        public double GainRangeMin
        {
            get => gainRangeMin;
            protected set
            {
                if (gainRangeMin == value) return;
                gainRangeMin = value;
                OnPropertyChanged();
            }
        }

        private double gainRangeMax = 0;
        public double GainRangeMax
        {
            get => gainRangeMax;
            protected set
            {
                if (gainRangeMax == value) return;
                gainRangeMax = value;
                OnPropertyChanged();
            }
        }

        private bool isGainAutoAvailable;
        public bool IsGainAutoAvailable
        {
            get => isGainAutoAvailable;
            protected set
            {
                if (isGainAutoAvailable == value) return;
                isGainAutoAvailable = value;
                OnPropertyChanged();
            }
        }

        private bool isGainAuto;
        public bool IsGainAuto
        {
            get => isGainAuto;
            protected set
            {
                if (isGainAuto == value) return;
                isGainAuto = value;
                OnPropertyChanged();
            }
        }

        private double gain;
        /// <summary>
        /// Follows the same pattern as ExposureMs but with no range check: any value differing from
        /// Gain goes to SetGain. The visible Gain changes only if the derived class then sets Gain.
        /// </summary>
        public double GainExtended
        {
            get
            {
                return Gain;
            }
            set
            {
                if (GainExtended == value) return;
                SetGain(value);
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Raises GainExtended as well, because the getter of that property returns this value.
        /// </summary>
        public double Gain
        {
            get => gain;
            protected set
            {
                if (gain == value) return;
                gain = value;
                OnPropertyChanged(nameof(GainExtended));
                OnPropertyChanged();
            }
        }

        public abstract bool SetGain(double gain);

        public abstract bool SetAutoGain(bool turnOn);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isExternalTriggeringSupported = false;
        public bool IsExternalTriggeringSupported
        {
            get => isExternalTriggeringSupported;
            protected set
            {
                if (isExternalTriggeringSupported == value)
                    return;
                isExternalTriggeringSupported = value;
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isExternalTriggerEnabled;
        public bool IsExternalTriggerEnabled
        {
            get => isExternalTriggerEnabled;
            protected set
            {
                if (isExternalTriggerEnabled == value) return;
                isExternalTriggerEnabled = value;
                OnPropertyChanged();
            }
        }

        public abstract bool SetExternalTrigger(bool turnOn);

        public void UpdateDataThroughput()
        {

        }

        public void SetDataThroughput(long targetBytesPerSecond)
        {
        }

        public long GetMaxDataThroughput()
        {
            return 0;
        }

        /// <summary>
        /// Returns a scope object that sets IsAcquiring true when created and false when disposed.
        /// Used in a using block around acquisition code, it clears the flag even when that code
        /// throws.
        /// </summary>
        protected EnableIsAcquiringClass EnableIsAcquiringStatus()
        {
            return new EnableIsAcquiringClass(this);
        }

        /// <summary>
        /// Keeps a reference to the camera so that Dispose can reset the flag on the same instance
        /// that set it.
        /// </summary>
        protected class EnableIsAcquiringClass : IDisposable
        {
            public EnableIsAcquiringClass(CameraBase _vm)
            {
                vm = _vm;
                vm.IsAcquiring = true;
            }

            public void Dispose()
            {
                vm.IsAcquiring = false;
            }

            private CameraBase vm;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isAcquiring;
        public bool IsAcquiring
        {
            get => isAcquiring;
            protected set
            {
                if (isAcquiring == value) return;
                isAcquiring = value;
                OnPropertyChanged();
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isPaused;
        public bool IsPaused
        {
            get => isPaused;
            protected set
            {
                if (isPaused == value) return;
                isPaused = value;
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private long dataThroughput;
        public long DataThroughput
        {
            get => dataThroughput;
            protected set
            {
                if (dataThroughput == value) return;
                dataThroughput = value;
                OnPropertyChanged();
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CommandDuringAcquisitionPause acquisitionPausedCommand;

        /// <summary>
        /// Delegate equality compares target and method, so assigning an equivalent delegate raises
        /// no change.
        /// </summary>
        public CommandDuringAcquisitionPause AcquisitionPausedCommand
        {
            get => acquisitionPausedCommand;
            set
            {
                if (Equals(acquisitionPausedCommand, value)) return;
                acquisitionPausedCommand = value;
                OnPropertyChanged();
            }
        }

        public delegate void CommandDuringAcquisitionPause();
        /// <summary>
        /// Each acquisition method reports success as a bool inside a Task, so callers await the
        /// result rather than catching an exception.
        /// </summary>
        public abstract Task<bool> StartAcquisitionAsync();

        public abstract Task<bool> StopAcquisitionAsync();

        public abstract Task<bool> PauseAcquisitionAsync();

        public abstract Task<bool> ResumeAcquisitionAsync();
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ulong lastFrameId;
        public ulong LastFrameID
        {
            get => lastFrameId;
            protected set
            {
                if (lastFrameId == value) return;
                lastFrameId = value;
                OnPropertyChanged();
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int[] histogram = new int[256];
        /// <summary>
        /// Starts as 256 zero bins. Equals on arrays compares references, so filling the same array
        /// and assigning it back raises nothing. Only a new array instance notifies.
        /// </summary>
        public int[] Histogram
        {
            get => histogram;
            protected set
            {
                if (Equals(Histogram, value)) return;
                histogram = value;
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int numPixelValues;
        public int NumPixelValues
        {
            get => numPixelValues;
            protected set
            {
                if (numPixelValues == value) return;
                numPixelValues = value;
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int pixelValueMax;
        public int PixelValueMax
        {
            get => pixelValueMax;
            protected set
            {
                if (pixelValueMax == value) return;
                pixelValueMax = value;
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double pixelValueMean;
        public double PixelValueMean
        {
            get => pixelValueMean;
            protected set
            {
                if (pixelValueMean == value) return;
                pixelValueMean = value;
                OnPropertyChanged();
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int pixelValueMin;
        public int PixelValueMin
        {
            get => pixelValueMin;
            protected set
            {
                if (pixelValueMin == value) return;
                pixelValueMin = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, while dependent names are passed
        /// explicitly with nameof. With no subscribers the ?. makes this a no-op. Handlers run
        /// synchronously on the thread that set the property.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Static, so callers can check for a lock before constructing a camera. It tests only
        /// whether the file exists, using the same name pattern as LockFilePath.
        /// </summary>
        public static bool IsLocked(string vendor, string model, string serialNumber)
        {
                
            return (File.Exists(Path.Combine(Path.GetTempPath(), $"camera_{vendor}_{model}_{serialNumber}.lock")));
        }

        public static void CleanUp()
        {

        }

        /// <summary>
        /// Guards only the count check and trim in QueueCameraFrame. The enqueue and GetLastFrame's
        /// dequeue happen outside it.
        /// </summary>
        private object lockObject = new object();
        /// <summary>
        /// Public and shared: QueueCameraFrame adds frames at the tail, while GetLastFrame and
        /// ClearCameraFrameQueue remove them from the head.
        /// </summary>
        public ConcurrentQueue<CameraFrame> FrameQueue = new ConcurrentQueue<CameraFrame>();
    
        /// <summary>
        /// Removes and returns the oldest frame still queued, so each frame is handed out at most
        /// once. When the queue is empty it returns null rather than waiting.
        /// </summary>
        public virtual CameraFrame GetLastFrame(long lastFrameId)
        {
            if (FrameQueue.TryDequeue(out var lastFrame))
            {
                return lastFrame;
            } else   return null;

        }
        /// <summary>
        /// Default of 3. The setter rejects zero or negative values with
        /// ArgumentOutOfRangeException. Lowering the limit does not trim the queue at once; each
        /// later QueueCameraFrame call drops at most one frame.
        /// </summary>
        private int _FrameQueueLength = 3;
        public int FrameQueueLength
        {
            get
            {
                return _FrameQueueLength;
            }
            set
            {
                if (_FrameQueueLength == value)
                    return;
                if (!(value > 0))
                {
                    throw new ArgumentOutOfRangeException("FrameQueueLength must be greater than 0");
                }
                _FrameQueueLength = value;
                OnPropertyChanged();

            }
        }
        /// <summary>
        /// Dequeues until TryDequeue fails, so frames queued concurrently during the loop may also
        /// be removed.
        /// </summary>
        public void ClearCameraFrameQueue()
        {
            while (FrameQueue.TryDequeue(out var result)) { }
        }
        /// <summary>
        /// Enqueues first, then drops a single oldest frame if the count exceeds the limit. With a
        /// limit of 3 and 3 frames queued, a fourth arrives, the count is 4, and one frame is
        /// dropped, leaving 3. If the limit falls from 5 to 2 with 5 queued, the next call only
        /// brings the count from 6 to 5.
        /// </summary>
        public void QueueCameraFrame(CameraFrame cameraFrame)
        {
            FrameQueue.Enqueue(cameraFrame);
            lock (lockObject)
            {

                if (FrameQueue.Count > FrameQueueLength)
                {
                    FrameQueue.TryDequeue(out var removedFrame);
                }
            }
        }

        /// <summary>
        /// Includes identity and pixel size only, not connection or acquisition state.
        /// </summary>
        public override string ToString()
        {
            return $"Vendor: {Vendor}, Model: {Model}, SN: {SerialNumber}, PixelSize: {PixelSize}";
        }

        /// <summary>
        /// Only deletes the lock file. An override that does not call the base method leaves the
        /// file behind, and later Initialize calls for the same camera then stay disconnected.
        /// </summary>
        public virtual void Dispose()
        {
            Unlock();
        }

        /// <summary>
        /// Runs the parameterless Initialize, so the lock check and connection flags behave exactly
        /// as they do there.
        /// </summary>
        public void Initialize(DeviceConfiguration initialConfiguration)
        {
            Initialize();
        }

        /// <summary>
        /// The getter mirrors PixelBinning. The setter sends the requested value to SetPixelBinning
        /// and raises this property so bindings re-read it. The stored value changes only through
        /// PixelBinning's protected setter.
        /// </summary>
        public int PixelBinningExtended
        {
            get
            {
                return PixelBinning;
            }
            set
            {
                if (PixelBinningExtended == value) return;
                SetPixelBinning(value);
                OnPropertyChanged();
            }
        }
        
    }
}
