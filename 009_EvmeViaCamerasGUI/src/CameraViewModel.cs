using EvmeVia.Cameras.GUI.Beamprofiler2;
using EvmeVia.Cameras.Models;
using SciChart.Data.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeVia.Cameras.GUI
{
    /// <summary>
    /// Camera view model: keeps the list of cameras of the given camera types, starts the selected
    /// camera with a configuration, and turns its frames into the shown image and the beam parameters
    /// of <see cref="BeamProfiler"/>, which <see cref="DataLogging"/> logs
    /// </summary>
    public class CameraViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Interval between camera list updates in milliseconds
        /// </summary>
        const int ListUpdateInterval = 2000;

        /// <summary>
        /// Camera types whose static GetCameras lists the cameras
        /// </summary>
        readonly Type[] cameraTypes;
        /// <summary>
        /// Camera list update timer
        /// </summary>
        Timer listUpdateTimer;
        /// <summary>
        /// Set while a list update runs, so a slow driver does not get overlapping updates
        /// </summary>
        int isUpdatingList;
        /// <summary>
        /// Stops the frame processing of the current camera
        /// </summary>
        CancellationTokenSource processingCancellation;

        ObservableCollection<CameraInfo> cameraInfoList = new ObservableCollection<CameraInfo>();
        CameraInfo selectedCameraInfo;
        ICamera camera;
        string alias;
        double targetX;
        double targetY;
        ObservableCollection<HeatmapColorMap> colorMaps;
        HeatmapColorMap selectedColorMap;
        bool showBeamCuts;
        double frameRateLimit = 10;
        bool isFrameRateLimitOn;
        bool isInPerformanceMode;
        long lastFrameID;
        byte[,] image;
        IRange sharedXVisibleRange = new DoubleRange(0, 1);
        IRange sharedYVisibleRange = new DoubleRange(0, 1);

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
        /// Camera view model with the colour maps of <see cref="HeatmapColorMapCollection"/>
        /// </summary>
        /// <param name="cameraTypes">Camera types to list cameras of</param>
        public CameraViewModel(params Type[] cameraTypes)
            : this(cameraTypes, HeatmapColorMapCollection.Factory.GetCollection().Maps)
        {
        }

        /// <summary>
        /// Camera view model constructor; the first colour map is selected and the camera list
        /// starts updating at once
        /// </summary>
        /// <param name="cameraTypes">Camera types to list cameras of</param>
        /// <param name="colorMaps">Selectable colour maps</param>
        public CameraViewModel(IEnumerable<Type> cameraTypes, IEnumerable<HeatmapColorMap> colorMaps)
        {
            this.cameraTypes = cameraTypes.ToArray();
            ColorMaps = new ObservableCollection<HeatmapColorMap>(colorMaps);
            SelectedColorMap = ColorMaps.FirstOrDefault();
            DataLogging = new DataLogging(this, null);
            StartRoutineListUpdate();
        }

        /// <summary>
        /// Cameras found at the last list update
        /// </summary>
        public ObservableCollection<CameraInfo> CameraInfoList
        {
            get => this.cameraInfoList;
            set
            {
                if (Equals(this.cameraInfoList, value))
                    return;

                this.cameraInfoList = value;
                OnPropertyChanged(nameof(CameraInfoList));
            }
        }

        /// <summary>
        /// Camera chosen from <see cref="CameraInfoList"/>
        /// </summary>
        public CameraInfo SelectedCameraInfo
        {
            get => this.selectedCameraInfo;
            set
            {
                if (Equals(this.selectedCameraInfo, value))
                    return;

                this.selectedCameraInfo = value;
                OnPropertyChanged(nameof(SelectedCameraInfo));
            }
        }

        /// <summary>
        /// Camera in use; replacing it stops processing the frames of the previous one
        /// </summary>
        public ICamera Camera
        {
            get => this.camera;
            set
            {
                if (Equals(this.camera, value))
                    return;

                StopProcessing();
                this.camera = value;
                OnPropertyChanged(nameof(MillimetersPerCameraPixel));
                OnPropertyChanged(nameof(Camera));
            }
        }

        /// <summary>
        /// Beam profiler fed with every processed frame while it is enabled
        /// </summary>
        public BeamProfiler BeamProfiler { get; } = new BeamProfiler();

        /// <summary>
        /// Size of an image pixel in millimetres: the camera pixel size (in micrometres) times the
        /// binning, e.g. 5.86 µm with binning 2 gives 0.01172 mm; 0 without a camera
        /// </summary>
        public double MillimetersPerCameraPixel => Camera == null ? 0 : Camera.PixelSize * Math.Max(1, Camera.PixelBinning) / 1000;

        /// <summary>
        /// Camera name used for logs instead of vendor, model and serial number
        /// </summary>
        public string Alias
        {
            get => this.alias;
            set
            {
                if (string.Equals(this.alias, value, StringComparison.Ordinal))
                    return;

                this.alias = value;
                OnPropertyChanged(nameof(Alias));
            }
        }

        /// <summary>
        /// Target beam position along X, in pixels
        /// </summary>
        public double TargetX
        {
            get => this.targetX;
            set
            {
                if (this.targetX == value)
                    return;

                this.targetX = value;
                OnPropertyChanged(nameof(TargetX));
            }
        }

        /// <summary>
        /// Target beam position along Y, in pixels
        /// </summary>
        public double TargetY
        {
            get => this.targetY;
            set
            {
                if (this.targetY == value)
                    return;

                this.targetY = value;
                OnPropertyChanged(nameof(TargetY));
            }
        }

        /// <summary>
        /// Logging of the beam parameters; it has no folder until one is set
        /// </summary>
        public DataLogging DataLogging { get; }

        /// <summary>
        /// Function that remaps the intensities of the shown image
        /// </summary>
        public RecalculationSettings RecalculationSettings { get; } = new RecalculationSettings();

        /// <summary>
        /// Selectable colour maps
        /// </summary>
        public ObservableCollection<HeatmapColorMap> ColorMaps
        {
            get => this.colorMaps;
            set
            {
                if (Equals(this.colorMaps, value))
                    return;

                this.colorMaps = value;
                OnPropertyChanged(nameof(ColorMaps));
            }
        }

        /// <summary>
        /// Colour map of the shown image
        /// </summary>
        public HeatmapColorMap SelectedColorMap
        {
            get => this.selectedColorMap;
            set
            {
                if (Equals(this.selectedColorMap, value))
                    return;

                this.selectedColorMap = value;
                OnPropertyChanged(nameof(SelectedColorMap));
            }
        }

        /// <summary>
        /// Indicates whether the horizontal and vertical cuts through the beam are shown
        /// </summary>
        public bool ShowBeamCuts
        {
            get => this.showBeamCuts;
            set
            {
                if (this.showBeamCuts == value)
                    return;

                this.showBeamCuts = value;
                OnPropertyChanged(nameof(ShowBeamCuts));
            }
        }

        /// <summary>
        /// Most frames processed per second while <see cref="IsFrameRateLimitOn"/>; frames coming
        /// sooner are dropped
        /// </summary>
        public double FrameRateLimit
        {
            get => this.frameRateLimit;
            set
            {
                if (this.frameRateLimit == value)
                    return;

                this.frameRateLimit = value;
                OnPropertyChanged(nameof(FrameRateLimit));
            }
        }

        /// <summary>
        /// Indicates whether <see cref="FrameRateLimit"/> applies
        /// </summary>
        public bool IsFrameRateLimitOn
        {
            get => this.isFrameRateLimitOn;
            set
            {
                if (this.isFrameRateLimitOn == value)
                    return;

                this.isFrameRateLimitOn = value;
                OnPropertyChanged(nameof(IsFrameRateLimitOn));
            }
        }

        /// <summary>
        /// Indicates whether the beam profiler works on a decimated image
        /// </summary>
        public bool IsInPerformanceMode
        {
            get => this.isInPerformanceMode;
            set
            {
                if (this.isInPerformanceMode == value)
                    return;

                this.isInPerformanceMode = value;
                BeamProfiler.IsInPerformanceMode = value;
                OnPropertyChanged(nameof(IsInPerformanceMode));
            }
        }

        /// <summary>
        /// Id of the last processed frame; it changes only after the beam parameters of that frame
        /// are set
        /// </summary>
        public long LastFrameID
        {
            get => this.lastFrameID;
            private set
            {
                if (this.lastFrameID == value)
                    return;

                this.lastFrameID = value;
                OnPropertyChanged(nameof(LastFrameID));
            }
        }

        /// <summary>
        /// Last processed frame, rows by columns, remapped by the selected recalculation function
        /// </summary>
        public byte[,] Image
        {
            get => this.image;
            private set
            {
                this.image = value;
                OnPropertyChanged(nameof(Image));
            }
        }

        /// <summary>
        /// Visible pixel range along X that the image and the cut charts share
        /// </summary>
        public IRange SharedXVisibleRange
        {
            get => this.sharedXVisibleRange;
            set
            {
                if (Equals(this.sharedXVisibleRange, value))
                    return;

                this.sharedXVisibleRange = value;
                OnPropertyChanged(nameof(SharedXVisibleRange));
            }
        }

        /// <summary>
        /// Visible pixel range along Y that the image and the cut charts share
        /// </summary>
        public IRange SharedYVisibleRange
        {
            get => this.sharedYVisibleRange;
            set
            {
                if (Equals(this.sharedYVisibleRange, value))
                    return;

                this.sharedYVisibleRange = value;
                OnPropertyChanged(nameof(SharedYVisibleRange));
            }
        }

        /// <summary>
        /// Updates <see cref="CameraInfoList"/> now and then every <see cref="ListUpdateInterval"/>
        /// milliseconds, on a pool thread
        /// </summary>
        public void StartRoutineListUpdate()
        {
            if (this.listUpdateTimer == null)
                this.listUpdateTimer = new Timer(UpdateCameraList, null, 0, ListUpdateInterval);
        }

        /// <summary>
        /// Stops updating <see cref="CameraInfoList"/>
        /// </summary>
        public void StopRoutineListUpdate()
        {
            this.listUpdateTimer?.Dispose();
            this.listUpdateTimer = null;
        }

        /// <summary>
        /// Lists the cameras; <see cref="CameraInfoList"/> is replaced as a whole when another set of
        /// cameras is found, so bound views learn of it through PropertyChanged
        /// </summary>
        private void UpdateCameraList(object state)
        {
            if (Interlocked.Exchange(ref this.isUpdatingList, 1) == 1)
                return;

            try
            {
                var cameraInfos = CameraFactory.GetCameras(this.cameraTypes);
                var key = new Func<CameraInfo, string>(c => c.Vendor + "_" + c.Model + "_" + c.SerialNumber);
                if (!cameraInfos.Select(key).SequenceEqual(CameraInfoList.Select(key)))
                    CameraInfoList = new ObservableCollection<CameraInfo>(cameraInfos);
            }
            finally
            {
                this.isUpdatingList = 0;
            }
        }

        /// <summary>
        /// Applies the beam profiler settings of the configuration, connects <see cref="Camera"/>
        /// with its device settings unless it is connected, and starts acquiring and processing its
        /// frames
        /// </summary>
        /// <param name="configuration">Configuration to apply, may be null</param>
        /// <returns>False when there is no camera or it cannot be connected (e.g. another program holds it)</returns>
        public async Task<bool> StartAcquisitionAsync(CameraConfiguration configuration)
        {
            ApplyConfiguration(configuration?.BeamProfilerConfiguration);

            var camera = Camera;
            if (camera == null)
                return false;

            if (!camera.IsConnected)
                await Task.Run(() => camera.Initialize(configuration?.DeviceConfiguration));
            if (!camera.IsConnected)
                return false;

            SharedXVisibleRange = new DoubleRange(0, camera.Width);
            SharedYVisibleRange = new DoubleRange(0, camera.Height);

            StopProcessing();
            var cancellation = new CancellationTokenSource();
            this.processingCancellation = cancellation;
            // Drivers such as the dummy one return from StartAcquisitionAsync only when acquisition
            // stops, so it runs on its own.
            _ = Task.Run(() => camera.StartAcquisitionAsync());
            _ = Task.Run(() => ProcessFramesAsync(camera, cancellation.Token));
            return true;
        }

        /// <summary>
        /// Applies beam profiler settings; the recalculation function and the colour map are picked
        /// by name and stay as they are when the name is unknown
        /// </summary>
        private void ApplyConfiguration(BeamProfilerConfiguration configuration)
        {
            if (configuration == null)
                return;

            FrameRateLimit = configuration.FrameLimit;
            IsFrameRateLimitOn = configuration.IsFrameLimitEnabled;
            IsInPerformanceMode = configuration.IsPerformanceModeEnabled;
            ShowBeamCuts = configuration.ShowBeamCuts;
            BeamProfiler.CutAlongBeamAxes = configuration.CutAlongBeamAxes;
            BeamProfiler.BackgroundOffset = configuration.BackgroundOffset;

            var function = RecalculationSettings.Functions.FirstOrDefault(f => f.FriendlyName == configuration.RecalculationFunction);
            if (function != null)
                RecalculationSettings.SelectedFunction = function;
            if (function is PowerRecalculationFunction power)
                power.Order = configuration.FunctionOrder;

            SelectedColorMap = ColorMaps.FirstOrDefault(m => m.Name == configuration.PreferedHeatmap) ?? SelectedColorMap;
        }

        /// <summary>
        /// Takes the camera's frames until cancelled, dropping those that come sooner than
        /// <see cref="FrameRateLimit"/> allows while the limit is on
        /// </summary>
        private async Task ProcessFramesAsync(ICamera camera, CancellationToken cancellationToken)
        {
            var lastProcessed = DateTime.MinValue;
            while (!cancellationToken.IsCancellationRequested)
            {
                var frame = camera.GetLastFrame(LastFrameID);
                if (frame == null)
                {
                    await Task.Delay(2);
                    continue;
                }

                var now = DateTime.UtcNow;
                if (IsFrameRateLimitOn && FrameRateLimit > 0 && (now - lastProcessed).TotalSeconds < 1 / FrameRateLimit)
                    continue;

                lastProcessed = now;
                ProcessFrame(camera, frame);
            }
        }

        /// <summary>
        /// Copies the frame into a rows-by-columns matrix, profiles the beam in it while the profiler
        /// is enabled, and shows it remapped by the selected recalculation function. Frames of
        /// another size than the camera's current one (taken before an ROI change) are skipped.
        /// </summary>
        private void ProcessFrame(ICamera camera, CameraFrame frame)
        {
            int width = camera.Width;
            int height = camera.Height;
            if (frame.Data == null || frame.Data.Length != width * height)
                return;

            var matrix = new byte[height, width];
            Buffer.BlockCopy(frame.Data, 0, matrix, 0, frame.Data.Length);

            if (BeamProfiler.IsEnabled)
                BeamProfiler.CalculateBeamParameters(matrix, frame.Histogram ?? CameraUtils.Get8BitHistogram(frame.Data));

            var function = RecalculationSettings.SelectedFunction;
            var lookup = new byte[256];
            for (int i = 0; i < lookup.Length; i++)
                lookup[i] = function?.Calculate((byte)i) ?? (byte)i;

            var shown = new byte[height, width];
            for (int i = 0; i < height; i++)
                for (int j = 0; j < width; j++)
                    shown[i, j] = lookup[matrix[i, j]];

            Image = shown;
            LastFrameID = frame.FrameId;
        }

        /// <summary>
        /// Stops processing frames; acquisition goes on
        /// </summary>
        private void StopProcessing()
        {
            this.processingCancellation?.Cancel();
            this.processingCancellation = null;
        }

        /// <summary>
        /// Stops the list update, the frame processing, the acquisition and the logging. The camera
        /// itself is left to its owner to dispose.
        /// </summary>
        public void Dispose()
        {
            StopRoutineListUpdate();
            StopProcessing();
            if (Camera?.IsAcquiring == true)
                _ = Camera.StopAcquisitionAsync();
            DataLogging.Dispose();
        }
    }
}
