/*
 * Tracks one camera by serial number and reports the beam centroid as a normalized position
 * relative to a set point. A one-second loop retries Initialize until ApplyConfiguration has
 * stored a configuration and the serial number shows up in the camera list. Acquisition then
 * starts on the UI dispatcher and, on success, applies the set point and begins watching the
 * camera's properties. The set point is kept across the full sensor (-1 to 1) and converted into
 * coordinates of the current region of interest whenever either changes. If an acquiring camera
 * loses its connection, the loop disposes it and resumes listing so it can be found again.
 */
using BeamPositioning.Models;
using EvmeVia.Cameras;
using EvmeVia.Cameras.AlliedVision.Vimba;
using EvmeVia.Cameras.Dummy;
using EvmeVia.Cameras.GUI;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Xaml;

using SciChart.Data.Model;

using Serilog;

using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;

using Utils;

namespace QuadrantsBeamPositioning.Detectors.Cameras
{
    [NotifyPropertyChanged]
    [DependencyObjectInstance]
    public class CameraPositionProvider : CameraViewModel, IBeamPositionProvider, ICameraConfiguration, IDisposable
    {
        public string SerialNumber { get; }
        public bool IsFirstFrameCaptured { get; private set; }
        public bool IsCameraInitialized { get; private set; }
        /// <summary>
        /// Raw profiler centroid in pixels of the current region, with no normalization or set
        /// point applied.
        /// </summary>
        public double CenterXMinRef => BeamProfiler.MeanX;
        public double CenterYMinRef => BeamProfiler.MeanY;

        public bool UseInternalTrigger
        {
            // With no camera this reports internal triggering, and the setter does nothing.
            get => Camera == null || !Camera.IsExternalTriggerEnabled;
            set => Camera?.SetExternalTrigger(!value);
        }

        public double ExternalTriggerDelay { get; set; }
        public UpdateStateHelper CameraLooper { get; }
        private Point _UniversalSetPoint { get; set; }

        /// <summary>
        /// Normalized over the full sensor (MaxWidth by MaxHeight), so it stays fixed on the sensor
        /// when the region of interest moves or resizes.
        /// </summary>
        public Point UniversalSetPoint
        {
            get => _UniversalSetPoint;

            set
            {
                _UniversalSetPoint = value;
                SetpointRelativeToThisROI = ConvertUniversalToThisROI(value);
            }
        }

        /// <summary>
        /// The same point normalized over the current region (Width, Height, OffsetX, OffsetY);
        /// GetBeamPosition subtracts it.
        /// </summary>
        public Point SetpointRelativeToThisROI { get; private set; }
        private ILogger Logger { get; }

        /// <summary>
        /// Set once the camera acquires, cleared when it is lost.
        /// </summary>
        private bool IsAcquiring { get; set; }

        /// <summary>
        /// Lists the Allied Vision and the dummy cameras and, once a second, looks for the one of
        /// this serial number until it is found and acquiring.
        /// </summary>
        public CameraPositionProvider(string serialNumber, ILogger logger)
            : base(typeof(VimbaCamera), typeof(DummyCamera))
        {
            SerialNumber = serialNumber;
            Logger = logger;
            PostSharpCommandBinder.BindCommands(this);
            // CameraLoop runs once a second; exceptions are swallowed and only the first three are
            // logged.
            CameraLooper = new UpdateStateHelper(TimeSpan.FromSeconds(1), CameraLoop)
                { IgnoreExceptions = true, LogExceptions = true, ExceptionLogCountLimit = 3 };
        }

        private void CameraPositionProvider_CameraInitialized(object sender, EventArgs e)
        {
            // A missing configuration puts the target at the sensor centre.
            UniversalSetPoint = new Point(DelayedConfigToSet?.TargetX ?? 0, DelayedConfigToSet?.TargetY ?? 0);

            Camera.PropertyChanged += Camera_PropertyChanged;
            IsAcquiring = true;
        }

        public void ApplyConfiguration(CameraConfiguration config)
        {
            if (config == null)
            {
                config = new CameraConfiguration();
            }

            // Only stored; it is read the next time Initialize runs and again when acquisition
            // succeeds, so a camera that is already running is not reconfigured here.
            DelayedConfigToSet = config;
        }

        public BeamPosition GetBeamPosition(bool forceUpdate = false)
        {
            // Null means no position, both before the first successful Initialize and after a
            // disconnect.
            if (!IsCameraInitialized || (Camera?.IsConnected == false))
            {
                return null;
            }

            if (forceUpdate)
            {
                var lastFrameId = LastFrameID;
                // Polls every 10 ms for a new frame, giving up after 20 tries (about 200 ms), then
                // uses whatever frame is current.
                for (int i = 0; LastFrameID == lastFrameId && i < 200; i += 10)
                {
                    Thread.Sleep(10);
                }
            }
            // Each axis maps the region to -1..1 from its centre, then subtracts the set point;
            // e.g. Width 1000, MeanX 750 gives 0.5, minus a set point of 0.2 gives 0.3. A null
            // profiler makes a diameter null, so it falls back to NaN. A multiplier converts one
            // normalized unit (half the region) into PixelSize units.
            var position = new BeamPosition()
            {
                X = (BeamProfiler.MeanX - Camera.Width / 2.0) * 2.0 / Camera.Width - SetpointRelativeToThisROI.X,
                Y = (BeamProfiler.MeanY - Camera.Height / 2.0) * 2.0 / Camera.Height - SetpointRelativeToThisROI.Y,
                Intensity = BeamProfiler?.TotalPower ?? 0,
                DiameterX = Camera.PixelSize * BeamProfiler?.SigmaX ?? double.NaN,
                DiameterY = Camera.PixelSize * BeamProfiler?.SigmaY ?? double.NaN,
                OffsetX = SetpointRelativeToThisROI.X,
                OffsetY = SetpointRelativeToThisROI.Y,
                CanMeasureDiameter = true,
                FrameId = LastFrameID,
                XPositionToUmMultiplier = Camera.PixelSize * Camera.Width / 2.0,
                YPositionToUmMultiplier = Camera.PixelSize * Camera.Height / 2.0
            };

            // A zero Width or Height or a NaN centroid yields NaN or infinity here, and that is
            // reported as no position.
            if (double.IsNaN(position.X) || double.IsInfinity(position.X))
            {
                return null;
            }
            else if (double.IsNaN(position.Y) || double.IsInfinity(position.Y))
            {
                return null;
            }
            return position;
        }

        public CameraConfiguration GetConfiguration()
        {
            return CameraHelper.GetConfiguration(this);
        }

        /// <summary>
        /// Maps the shared pixel range onto -1..1 of the region: Min 250 with Width 1000 gives
        /// -0.5. Without a camera the whole expression is null, so both bounds become 1.
        /// </summary>
        public IRange SharedXVisibleRangeNormalized =>
            new DoubleRange(-1 + 2 * (double)SharedXVisibleRange.Min / Camera?.Width ?? 1,
            -1 + 2 * (double)SharedXVisibleRange.Max / Camera?.Width ?? 1);

        public IRange SharedYVisibleRangeNormalized =>
            new DoubleRange(-1 + 2 * (double)SharedYVisibleRange.Min / Camera?.Height ?? 1,
            -1 + 2 * (double)SharedYVisibleRange.Max / Camera?.Height ?? 1);

        [PostSharpCommand]
        public ICommand CurrentValuesAsReferenceCommand { get; private set; }

        [PostSharpCommand]
        public ICommand SetReferenceToCenterCommand { get; private set; }

        public void CurrentValuesAsReference()
        {
            var currentPosition = GetBeamPosition();
            if (currentPosition == null)
            {
                return;
            }
            // Adding the set point back recovers the beam's raw region coordinates, so the beam's
            // current spot becomes the new zero.
            UniversalSetPoint = ConvertCurrentPosToUniversal(currentPosition.X + SetpointRelativeToThisROI.X, currentPosition.Y + SetpointRelativeToThisROI.Y);
        }

        public void SetReferenceToCenter()
        {
            UniversalSetPoint = new Point(0, 0);
        }

        private Point ConvertUniversalToThisROI(Point point)
        {
            // Example with MaxWidth 2000, Width 1000, OffsetX 500: universal 0.5 gives x_px 1500,
            // then (1500 - 500) / 1000 * 2 - 1 = 1, the right edge of the region.
            var x_px = (point.X + 1) / 2 * Camera.MaxWidth;
            var y_px = (point.Y + 1) / 2 * Camera.MaxHeight;
            var x = (x_px - Camera.OffsetX) / Camera.Width * 2 - 1;
            var y = (y_px - Camera.OffsetY) / Camera.Height * 2 - 1;
            return new Point(x, y);
        }

        private Point ConvertCurrentPosToUniversal(double x, double y)
        {
            // Inverse of ConvertUniversalToThisROI: region coordinates go to sensor pixels via the
            // offset, then to -1..1 over the full sensor.
            var x_px = (x + 1) / 2 * Camera.Width + Camera.OffsetX;
            var y_px = (y + 1) / 2 * Camera.Height + Camera.OffsetY;

            return new Point(x_px / Camera.MaxWidth * 2 - 1, y_px / Camera.MaxHeight * 2 - 1);
        }

        public bool CheckConnection()
        {
            return Camera?.IsConnected ?? false;
        }

        private CameraConfiguration DelayedConfigToSet { get; set; }

        private void BeamPositionViaCameras_CameraDisconnected(object sender, EventArgs e)
        {
            if (Camera != null)
            {
                // Unsubscribed before disposal so the handler no longer runs against the discarded
                // camera.
                Camera.PropertyChanged -= Camera_PropertyChanged;
            }
            Camera?.Dispose();
            Camera = null;

            CameraFactory.Cleanup();
            // Resumes the camera list refresh that Initialize stopped, so the serial number can be
            // found again.
            StartRoutineListUpdate();

            // Clearing both flags makes the next loop tick call Initialize instead of re-running
            // this handler.
            IsCameraInitialized = false;
            IsAcquiring = false;

            Logger.Error("{SerialNumber} Camera was disconnected", SerialNumber);
        }

        private void CameraLoop()
        {
            // Stays true only while a camera exists and has delivered at least one frame.
            IsFirstFrameCaptured = Camera != null && LastFrameID > 0;
            // The connection is checked only after acquisition has succeeded, so a camera still
            // starting up is not torn down.
            if (IsAcquiring && Camera?.IsConnected != true)
            {
                BeamPositionViaCameras_CameraDisconnected(this, EventArgs.Empty);
            }
            if (!IsCameraInitialized)
            {
                IsFirstFrameCaptured = false;
                Initialize();
            }
        }

        private void Initialize()
        {
            if (DelayedConfigToSet == null)
            {
                return;
            }

            Logger.Information("Trying to initialize camera {SerialNumber}", SerialNumber);

            var cameraInfo = CameraInfoList?.FirstOrDefault(c => c.SerialNumber == SerialNumber);
            if (cameraInfo == null)
            {
                Logger.Warning("Camera with {SerialNumber} was not found.", SerialNumber);
                return;
            }

            SelectedCameraInfo = cameraInfo;
            Camera = CameraFactory.GetCamera(SelectedCameraInfo);
            if (Camera == null)
            {
                Logger.Warning("Unable to retrieve {Vendor} camera with {SerialNumber} from camera factory", SelectedCameraInfo.Vendor, SerialNumber);
                return;
            }

            StopRoutineListUpdate();

            DataLogging.IsEnabled = false;
            BeamProfiler.IsEnabled = true;

            Logger.Information("Camera {SerialNumber} was initialized", SerialNumber);

            // The ternary always has a configuration to convert here, because of the early return
            // at the top of the method.
            var config = DelayedConfigToSet != null ? CameraHelper.ConvertSettingsToCameraConfig(DelayedConfigToSet) : null;
            // Acquisition runs on the UI thread; only a successful start applies the set point and
            // subscribes to property changes.
            Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
            {
                if (await StartAcquisitionAsync(config))
                {
                    CameraPositionProvider_CameraInitialized(this, EventArgs.Empty);
                }
            }));

            // Set as soon as acquisition is queued, not when it succeeds, so the loop stops
            // calling Initialize.
            IsCameraInitialized = true;
        }

        private void Camera_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any change to region size or offset recomputes the region set point, which keeps the
            // universal set point at the same sensor location.
            if (e.PropertyName == nameof(ICamera.Width) | e.PropertyName == nameof(ICamera.Height) | e.PropertyName == nameof(ICamera.OffsetX) | e.PropertyName == nameof(ICamera.OffsetY))
            {
                SetpointRelativeToThisROI = ConvertUniversalToThisROI(UniversalSetPoint);
            }
        }

        #region IDisposable Support

        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The looper is stopped first so CameraLoop cannot re-initialize or touch the
                    // camera while it is being disposed.
                    CameraLooper.Dispose();
                    StopRoutineListUpdate();
                    base.Dispose();
                    Camera?.Dispose();
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Hides the base Dispose; base.Dispose is still reached through Dispose(true), and
        /// disposedValue makes repeated calls do nothing.
        /// </summary>
        public new void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable Support
    }
}
