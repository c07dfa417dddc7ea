/*
 * Displays a live or single-shot camera image in a WPF control and adds zoom, stretch, rotation,
 * crosshair, loupe, polarization, heatmap, inference overlays, histogram, recording and image
 * saving around it. While streaming, a signal on _rawImageReadyEvent wakes ConvertWorkerDoWork,
 * which converts each raw image to BGRa8 straight into the back buffer of one of two
 * WriteableBitmaps, swaps the two buffer indices and signals _imageReadyEvent. DrawingWorkerDoWork
 * then shows the freshly filled bitmap on the UI thread and reports stream information. Snap
 * instead runs a one-frame acquisition on its own BackgroundWorker and copies the converted pixels
 * into the displayed bitmap. The latest raw and converted images are shared between these threads
 * and the UI under their own mutexes, StartCapture and StopCapture bracket the workers through the
 * _keepAlive flag, and display options are persisted through ApplySettings, FetchSettings and
 * SaveSettings.
 */
using log4net;
using log4net.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using SpinnakerNET;
using SpinnakerNET.GenApi;
using SpinnakerNET.ImageProcessing;
using WF = System.Windows.Forms;
using Color = System.Windows.Media.Color;
using System.Runtime.ExceptionServices;
using System.Windows.Markup;
using SpinnakerNET.GUI.WinFormControls;
using SpinnakerNET.Video;
using System.IO;
using System.Windows.Threading;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// Interaction logic for DXImageDrawingWindow.xaml
    /// </summary>
    internal partial class DXImageDrawingWindow : UserControl, IDrawingControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared logger for all instances; it is keyed to the ImageDrawingControl type, so entries
        /// from this control appear under that logger's name.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(ImageDrawingControl));
        /// <summary>
        /// _displayedFrameRate is updated once per drawn frame in DrawingWorkerDoWork and also
        /// serves as the clock for the display frame limiter. _processedFrameRate is updated once
        /// per successfully converted frame in ConvertWorkerDoWork. Both feed the stream
        /// information panel.
        /// </summary>
        private readonly FrameRateCalculator _displayedFrameRate = new FrameRateCalculator(10);
        private readonly FrameRateCalculator _processedFrameRate = new FrameRateCalculator(10);

        /// <summary>
        /// Heatmap defaults. They are static, so every instance shares them. ApplySettings
        /// overwrites them from persisted settings, and OnHeatmapClosed copies the dialog's final
        /// choices back into them.
        /// </summary>
        private static uint _heatMapLowerColor = 1;
        private static uint _heatMapUpperColor = 7;
        private static uint _heatMapLowerROI = 0;
        private static uint _heatMapUpperROI = 100;

        /// <summary>
        /// _rawImageReadyEvent wakes the convert worker when a raw image is available, and
        /// _imageReadyEvent wakes the drawing worker once a converted frame sits in a bitmap.
        /// Because both are auto-reset events, several Set calls before a wait collapse into one
        /// wake-up, so the workers skip frames instead of queueing them.
        /// </summary>
        private AutoResetEvent _rawImageReadyEvent;
        private AutoResetEvent _imageReadyEvent;

        private string _pixelValue = "";
        private IManagedCamera _camera = null;
        private INodeMap _nodeMap = null;
        /// <summary>
        /// Multipliers applied to each raw image's width and height to get the converted output
        /// size. SetPolarMethodAndContextControl changes them for each polarization method, and
        /// _imageScalingMutex guards reads and writes.
        /// </summary>
        private float _imageWidthScalingFactor = 1.0f;
        private float _imageHeightScalingFactor = 1.0f;

        private bool _trackPixel = true; // Track the cursor on an image
        private BitmapSource _logo;

        private string _serialNumber = ""; // Serial # message to be appended to output text
        private StreamInformationTracker _informationTracker;
        /// <summary>
        /// _isCameraCapturing is set only at the end of a successful StartCapture and cleared at
        /// the end of StopCapture. _isStarted is set at the same point but is cleared earlier in
        /// StopCapture, before the workers are woken.
        /// </summary>
        private bool _isCameraCapturing = false;
        private bool _isStarted = false;
        private bool _stretchToFitEnabled = false;
        /// <summary>
        /// True between BeginAcquisition and EndAcquisition, for streaming as well as snaps.
        /// SnapOperationWorker_RunWorkerCompleted uses it to end an acquisition that a cancelled or
        /// failed snap left open, and Disconnect uses it to decide whether to call Stop.
        /// </summary>
        private bool _capturingImage = false;
        private bool _drawCrosshair = false;
        private bool _enableDrawingImage = true;
        private bool _enableLoupeTool = false;
        private bool _enablePolarization = true;
        private bool _displayIncomplete = false;
        private bool _inViewbox = false;

        private Line _horizontal = new Line();
        private Line _vertical = new Line();

        /// <summary>
        /// Loop condition for both worker loops. It is also the switch that makes
        /// GetNextConvertedImage convert into a rendered bitmap's back buffer. StartCapture sets it
        /// before starting the workers, and StopCapture clears it before waking them.
        /// </summary>
        private bool _keepAlive = false;

        /// <summary>
        /// Capture thread that supplies raw images, chunk data and image info. StartCapture creates
        /// it when null, a snap creates one only to hold the snapped image's info, and StopCapture
        /// disposes it and resets it to null.
        /// </summary>
        private WPFCameraCaptureThread _cameraThread;

        /// <summary>
        /// Frames drawn since the drawing worker started. Zero means no frame has been shown yet;
        /// this triggers the first-frame zoom or fit and makes StopCapture show the logo even when
        /// hold is on.
        /// </summary>
        private int _imageCounter = 0;
        private uint _rotationAngle = 0;
        /// <summary>
        /// Set by the convert or snap path when the bitmaps are recreated for a new size. Cleared
        /// by the drawing worker or the snap progress step once the layout has been refitted.
        /// </summary>
        private bool _imageSizeChanged = false;
        private bool _scrollViewerResizeHandled = false;
        private readonly System.Windows.Forms.SaveFileDialog _saveImageDialog;
        /// <summary>
        /// AcquisitionMode value saved before a snap switches the camera to single-frame mode. It
        /// is written back when the snap completes.
        /// </summary>
        private EnumValue _tempAcquisitionNodeValue = null;
        private ColorProcessingAlgorithm _currentColorProcessingMethod = ColorProcessingAlgorithm.NEAREST_NEIGHBOR_FAST;
        private RotationAngle _angle = RotationAngle._0;
        private bool _saveImageAsDisplayed = false;
        /// <summary>
        /// Current display scale, where 1.0 is 100%. It is written through the ZoomLevel property
        /// so that CompressDisplay tracks whether the image is shown below 100%.
        /// </summary>
        private double _zoomLevel = 1.0;
        private readonly double[] _zoomRange = { 0.0625, 0.5, 2.0, 8.0, 64.0 }; // 6.25%, 50%, 200%, 800%, 6400%
        /// <summary>
        /// Zoom step used inside each band of _zoomRange: 0.0625 between 6.25% and 50%, 0.125
        /// between 50% and 200%, 2.0 between 200% and 800%, and 8.0 from 800% up to 6400%.
        /// </summary>
        private readonly double[] _zoomRate = { 0.0625, 0.125, 2.0, 8.0 };
        private DeviceInformation _devInfo;
        private bool _noColorProcessing = false;
        private string _pixelFormat;
        /// <summary>
        /// _imageWidth and _imageHeight are the scaled output size of the latest converted image.
        /// _imageStride is 4 bytes per pixel of that width for Bgr32; for example, a width of 1920
        /// gives a stride of 7680.
        /// </summary>
        private uint _imageWidth;
        private uint _imageHeight;
        private uint _imageStride;
        /// <summary>
        /// Last smoothing decision made by UpdateBitMapScalingMode, so the render option is only
        /// changed when the decision changes.
        /// </summary>
        private bool _previousCompressionStatus = false;

        private Polarization _polarHandle = new Polarization();
        private PixelFormat _pixelFormatToUse;

        private bool _enableHeatmap = false;

        /// <summary>
        /// Anchor points in imagegrid coordinates. OnScrollViewerScrollChanged uses them to keep
        /// either the point under the mouse or the viewport center fixed when a zoom changes the
        /// scroll extent. _lastDragPoint holds the previous mouse position in scrollviewer
        /// coordinates while panning.
        /// </summary>
        private Point? _lastCenterPositionOnTarget;
        private Point? _lastMousePositionOnTarget;
        private Point? _lastDragPoint;
        /// <summary>
        /// _oldZoomLevel remembers the zoom before stretch-to-fit was turned on, so turning it off
        /// can restore that zoom. ZoomRangeEnd is the last index of _zoomRange. _upperZoomIndex and
        /// _lowerZoomIndex are the band bounds that CalculateZoom finds around the current zoom.
        /// </summary>
        private double _oldZoomLevel;
        private const int ZoomRangeEnd = 4;
        private int _upperZoomIndex;
        private int _lowerZoomIndex;
        /// <summary>
        /// Record that stretch-to-fit is being left through a mouse wheel turn, and in which
        /// direction. With this set, SetStretchToFit(false) snaps the zoom onto the step grid
        /// instead of restoring _oldZoomLevel.
        /// </summary>
        private bool _zoomStretchToFit;
        private bool _zoomIn;
        /// <summary>
        /// Together with _noColorProcessing, these decide in UpdateBitMapScalingMode whether the
        /// image element uses high-quality scaling.
        /// </summary>
        private bool _bayerFormat;
        private bool _compressDisplay;

        private HeatmapControl _heatMapControl;

        /// <summary>
        /// Each mutex guards one piece of state shared by the convert, drawing and snap workers and
        /// the UI thread: the pixel-value text, the polarization scale factors together with the
        /// derived image size, the latest converted image, and the latest raw image.
        /// </summary>
        private readonly Mutex _pixelValueMutex;
        private readonly Mutex _imageScalingMutex;
        private readonly Mutex _currentConvertedImageMutex;
        private readonly Mutex _currentRawImageMutex;
        /// <summary>
        /// Latest raw and converted images. Each replacement disposes the previous image while
        /// holding the matching mutex. While streaming, the converted image's pixels live in a
        /// rendered bitmap's back buffer.
        /// </summary>
        private IManagedImage _currentConvertedImage;
        private IManagedImage _currentRawImage;
        private BackgroundWorker _convertWorker = new BackgroundWorker();
        private BackgroundWorker _drawingWorker = new BackgroundWorker();
        private BackgroundWorker _snapOperationWorker;

        /// <summary>
        /// Display frame limiter. When _limitDisplayedFPS is true, the drawing worker waits at
        /// least _desiredFPSInterval milliseconds between drawn frames; the interval is computed as
        /// 1000 divided by _desiredDisplayedFPS.
        /// </summary>
        private bool _limitDisplayedFPS;
        private float _desiredDisplayedFPS;
        private float _desiredFPSInterval;
        private DisplayedFPSControl _fpsControl;

        /// <summary>
        /// Crosshair appearance. The line length is a percentage of the displayed image size, where
        /// 100 means a full-width and full-height cross. The offsets shift the cross point in
        /// viewbox units.
        /// </summary>
        private SolidColorBrush _crosshairColor = Brushes.Red;
        private int _crosshairOffsetX = 0;
        private int _crosshairOffsetY = 0;
        private uint _crosshairLineLength = 100;
        private uint _crosshairStrokeThickness = 4;
        private CrosshairControl _crosshairControl;

        private bool _usingInferenceCamera = false;
        private bool _showInferenceLabel = false;
        private string _inferenceLabelFilePath = "";
        /// <summary>
        /// Minimum confidence in percent. Results carry a fractional confidence that is multiplied
        /// by 100 before the comparison, so 0.93 passes the default of 90.
        /// </summary>
        private double _inferenceLabelMinConfidence = 90.0;
        private double _inferenceLabelFontSize = 20.0;
        private double _inferenceBoundingBoxThickness = 2.0;
        private FontFamily _inferenceLabelFontFamily = new FontFamily("Century Gothic");
        private Brush _inferenceLabelFontColor = Brushes.Green;
        private TextBlock _inferenceTextLabel;
        /// <summary>
        /// Label text for each class id, filled by LoadInferenceLabelFile from one line per id
        /// starting at 0.
        /// </summary>
        private Dictionary<long, string> _inferenceLabelMap = new Dictionary<long, string>();
        private InferenceControl _inferenceControl;
        /// <summary>
        /// Number of imagegrid children at the end of the constructor. ClearInferenceBoundingBoxes
        /// removes every child added after that point, which keeps the pre-created crosshair lines.
        /// </summary>
        private int _preCreateImageGridChildrenCount;
        /// <summary>
        /// True when the camera reports a Detection network. In that case bounding boxes are drawn
        /// instead of the single classification label.
        /// </summary>
        private bool _isInferenceDetection;
        /// <summary>
        /// Set only by the snap completion handler and reset when the drawing worker starts.
        /// m_dp_contextmenu_hold_Click uses it to keep a snapped image on screen instead of showing
        /// the logo.
        /// </summary>
        private bool _snappedLastImage = false;

        private Window _histogramWindow;
        private WinFormControls.HistogramControlInternal _histogramControl;

        private Window _recordingWindow;
        private RecorderControl _recorderControl;

        /// <summary>
        /// Clamped cursor position over the display area. UpdateBasicInfo writes it, and the
        /// drawing worker reads it to sample the converted pixel under the cursor.
        /// </summary>
        private Point _cursorPosition;

        private LoupeControl _loupeControl;
        /// <summary>
        /// Fraction of the loupe rectangle's width that is sampled from the image. For example, 0.3
        /// on a 400-wide loupe samples a 120 by 120 region around the cursor.
        /// </summary>
        private double _loupeAspectRatio = 0.3;
        private double _loupeWindowWidth = 400.0;
        private double _loupeWindowHeight = 400.0;

        private readonly PersistentSettings _settings;
        /// <summary>
        /// True while ApplySettings runs; during that time SaveSettings returns without writing.
        /// </summary>
        private bool _applyingSettings = false;

        /// <summary>
        /// _renderedBitmap holds two WriteableBitmaps used as a double buffer. The convert worker
        /// writes into _renderedBitmap[_nextRenderedBitmapIndex] through the captured
        /// _renderedBitmapBackBuffer pointer, and the drawing worker shows
        /// _renderedBitmap[_renderedBitmapIndex]. The indices start at 0 and 1 and are flipped
        /// together modulo 2, so they always differ. _lastImageSize is the size the bitmaps were
        /// created with.
        /// </summary>
        private IntPtr _renderedBitmapBackBuffer;
        private uint _renderedBitmapIndex;
        private uint _nextRenderedBitmapIndex;
        private WriteableBitmap[] _renderedBitmap;
        private Size _lastImageSize;

        /// <summary>
        /// Builds the UI state in a fixed order. Settings are applied before the crosshair and
        /// inference label are pre-created, so those elements pick up the persisted thickness, font
        /// and color. The imagegrid child count is recorded last, so later overlays can be removed
        /// without touching the pre-created elements.
        /// </summary>
        public DXImageDrawingWindow()
        {
            InitializeComponent();
            this.DataContext = this;

            _rawImageReadyEvent = new AutoResetEvent(false);
            _imageReadyEvent = new AutoResetEvent(false);

            // Load camera logo
            LoadLogo();

            // _settings is readonly and has not been assigned yet at this point, so the shared
            // PersistentSettings instance is taken and applied here.
            if (_settings == null)
            {
                _settings = PersistentSettings.Instance;
                ApplySettings(_settings);
            }
            //get the small cross hair visual elements ready in case they are needed
            PreCreateCrossHair();
            PreCreateInferenceLabel();

            // Check the save menus according to the saved settings.
            m_dp_contextmenu_save_raw.IsChecked = !_settings.ImageDrawingWindowPersistentSettings.SaveImageAsDisplayed;
            m_dp_contextmenu_save_display.IsChecked = _settings.ImageDrawingWindowPersistentSettings.SaveImageAsDisplayed;

            // Create save image dialog
            _saveImageDialog = new WF.SaveFileDialog();
            // FilterIndex in SaveImageFile relies on this order: 1 bmp, 2 ppm, 3 pgm, 4 jpeg, 5
            // tiff, 6 png, 7 raw, 8 all files.
            _saveImageDialog.Filter = string.Format(@"Bitmap files (*.bmp)|*.bmp|Portable Pixelmap (*.ppm)|*.ppm|Portable Greymap (*.pgm)|*.pgm|JPEG files (*.jpg , *.jpeg)|*.jpg,*.jpeg|Tagged Image File Format (*.tiff)|*.tiff|Portable Network Graphics (*.png)|*.png|Raw format (*.raw)|*.raw|All files (*.*)|*.*");

            // Display camera logo
            m_displayArea.Source = _logo;

            // Set up event handlers
            scrollviewer.ScrollChanged += OnScrollViewerScrollChanged;
            // The release handler is attached to both the bubbling and the preview event, so it
            // also runs when a child element marks the bubbling event handled.
            scrollviewer.MouseLeftButtonUp += OnMouseLeftButtonUp;
            scrollviewer.PreviewMouseLeftButtonUp += OnMouseLeftButtonUp;
            // Wheel zoom is handled in the preview phase and marked handled there, so the
            // ScrollViewer does not also scroll on the same wheel turn.
            scrollviewer.PreviewMouseWheel += OnPreviewMouseWheel;
            scrollviewer.SizeChanged += scrollViewer_SizeChanged;
            scrollviewer.PreviewMouseLeftButtonDown += OnMouseLeftButtonDown;
            scrollviewer.MouseMove += OnMouseMove;
            m_dp_contextmenu_save.IsEnabled = true;
            m_dp_contextmenu_crosshair.IsEnabled = true;
            m_dp_contextmenu_draw.IsEnabled = true;
            // The Checked handler is detached while the item is checked, so setting the initial
            // state does not run m_dp_contextmenu_draw_Checked; it is attached again afterwards.
            m_dp_contextmenu_draw.Checked -= m_dp_contextmenu_draw_Checked;
            m_dp_contextmenu_draw.IsChecked = true;
            m_dp_contextmenu_draw.Checked += m_dp_contextmenu_draw_Checked;
            m_dp_contextmenu_stretch.IsEnabled = true;
            m_dp_contextmenu_rotation.IsEnabled = true;
            viewbox.SizeChanged += viewbox_SizeChanged;
            viewbox.MouseMove += viewbox_MouseMove;
            viewbox.MouseEnter += viewbox_MouseEnter;
            viewbox.MouseLeave += viewbox_MouseLeave;
            LoupeRectangle.Visibility = Visibility.Hidden;

            // Set default rotation angle
            rotateTransform.Angle = 0;

            // Set default display stretching to "NearestNeighbor"
            RenderOptions.SetBitmapScalingMode(m_displayArea, BitmapScalingMode.NearestNeighbor);

            // When the image is scaled down, decides whether to use a high quality or low quality display
            RenderOptions.SetBitmapScalingMode(viewbox, BitmapScalingMode.LowQuality);
            RenderOptions.SetBitmapScalingMode(imagegrid, BitmapScalingMode.LowQuality);

            // Set default display smoothening to "Aliased"
            RenderOptions.SetEdgeMode(m_displayArea, EdgeMode.Aliased);
            RenderOptions.SetEdgeMode(viewbox, EdgeMode.Aliased);
            RenderOptions.SetEdgeMode(imagegrid, EdgeMode.Aliased);

            VisualBitmapScalingMode = BitmapScalingMode.LowQuality;
            // Saving stays disabled while only the logo is shown, until Start, Snap or a held Stop
            // enables it.
            m_dp_contextmenu_save.IsEnabled = false;

            _limitDisplayedFPS = false;

            _imageScalingMutex = new Mutex();
            _pixelValueMutex = new Mutex();
            _currentConvertedImageMutex = new Mutex();
            _currentRawImageMutex = new Mutex();
            // No bitmaps exist until the first image arrives. Index 0 is the one displayed and
            // index 1 is the one written first.
            _renderedBitmapBackBuffer = IntPtr.Zero;
            _renderedBitmap = null;
            _renderedBitmapIndex = 0;
            _nextRenderedBitmapIndex = 1;

            _preCreateImageGridChildrenCount = imagegrid.Children.Count;
        }

        /// <summary>
        /// Disposes the last raw and converted images held by the control when the object is
        /// finalized.
        /// </summary>
        ~DXImageDrawingWindow()
        {
            if (_currentConvertedImage != null)
            {
                _currentConvertedImage.Dispose();
            }
            if (_currentRawImage != null)
            {
                _currentRawImage.Dispose();
            }
            this._renderedBitmapBackBuffer = IntPtr.Zero;
        }

        /// <summary>
        /// Wakes ConvertWorkerDoWork for a new raw image. StopCapture sets the same event directly,
        /// so a waiting convert loop can wake and see that _keepAlive is false.
        /// </summary>
        public void SetRawImageReadyEvent()
        {
            this._rawImageReadyEvent.Set();
        }

        /// <summary>
        /// Wakes DrawingWorkerDoWork once a converted frame is ready. StopCapture also calls it, so
        /// a waiting drawing loop can wake and see that _keepAlive is false.
        /// </summary>
        internal void SetImageReadyEvent()
        {
            this._imageReadyEvent.Set();
        }

        /// <summary>
        /// True while ZoomLevel is below 1.0, because the ZoomLevel setter assigns it.
        /// </summary>
        public bool CompressDisplay
        {
            get { return _compressDisplay; }
            set
            {
                _compressDisplay = value;
                UpdateBitMapScalingMode();
            }
        }

        /// <summary>
        /// Set by the color processing menu handlers; it is true only for the no-processing choice.
        /// </summary>
        public bool NoColorProcessing
        {
            set
            {
                _noColorProcessing = value;
                UpdateBitMapScalingMode();
            }
            get { return _noColorProcessing; }
        }

        /// <summary>
        /// Set by PixelFormatUpdate when the pixel format name contains Bayer.
        /// </summary>
        public bool BayerFormat
        {
            set
            {
                _bayerFormat = value;
                UpdateBitMapScalingMode();
            }
            get { return _bayerFormat; }
        }

        /// <summary>
        /// Chooses high-quality scaling for the image element only when the image is shown below
        /// 100%, the format is Bayer and no color processing is applied; otherwise it uses nearest
        /// neighbor. For example, a Bayer stream with no color processing switches to high quality
        /// when zoomed from 100% to 87.5%, and switches back when zoomed back to 100%.
        /// </summary>
        private void UpdateBitMapScalingMode()
        {
            bool smooth = _noColorProcessing && _bayerFormat && _compressDisplay;
            if (_previousCompressionStatus == smooth)
            {
                //make sure we only update upon change.
                return;
            }
            else
            {
                _previousCompressionStatus = smooth;
                RenderOptions.SetBitmapScalingMode(m_displayArea, smooth ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
            }
        }

        ///<summary>
        /// handler to notify for any UI updates.
        ///</summary>
        ///<param name="propertyName"> description</param>
        public void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        ///<summary>
        /// define an event to keep track of any important property changed.
        ///</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        ///<summary>
        /// define an event handler when settings has been changed.
        ///</summary>
        public event Action OnSettingsChanged;

        internal Point CursorPosition
        {
            get { return _cursorPosition; }
            set
            {
                _cursorPosition = value;
            }
        }

        /// <summary>
        /// Get/set internal converted image pixel value
        /// </summary>
        internal string ConvertedImagePixelValue
        {
            // Written by the drawing worker and read on the UI thread by UpdateBasicInfo, so both
            // accessors hold _pixelValueMutex. A failure while waiting makes the getter return an
            // empty string.
            get
            {
                try
                {
                    _pixelValueMutex.WaitOne();
                    return _pixelValue;
                }
                catch
                {
                    return "";
                }
                finally
                {
                    _pixelValueMutex.ReleaseMutex();
                }
            }
            set
            {
                try
                {
                    _pixelValueMutex.WaitOne();
                    _pixelValue = value;
                }
                catch
                {
                }
                finally
                {
                    _pixelValueMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// True only while a recorder window exists and its control reports an active recording.
        /// </summary>
        internal bool RecordingInProgress
        {
            get
            {
                return (_recordingWindow != null) && (_recorderControl != null) && _recorderControl.RecordingInProgress;
            }
        }

        /// <summary>
        /// True only when the histogram window has been created and is currently shown. The convert
        /// worker and the snap step push images to it only in that case.
        /// </summary>
        internal bool HistogramInSession
        {
            get
            {
                return (_histogramWindow != null) && (_histogramWindow.IsVisible == true);
            }
        }
        internal RecorderControl RecorderControl
        {
            get { return _recorderControl; }
        }

        internal HistogramControlInternal HistogramControl
        {
            get { return _histogramControl; }
        }

        /// <summary> Checkbox to enable/disable the image </summary>
        public bool DrawImageEnable
        {
            // Each of these option setters raises PropertyChanged for bindings and
            // OnSettingsChanged so the host can persist the choice. Turning drawing off makes the
            // drawing worker show the logo instead of frames, while stream information keeps
            // updating.
            set
            {
                _enableDrawingImage = value;
                NotifyPropertyChanged("DrawImageEnable");
                OnSettingsChanged?.Invoke();
            }
            get { return _enableDrawingImage; }
        }

        /// <summary> Checkbox to enable/disable the heatmap </summary>
        public bool EnableHeatmap
        {
            // When on, ConvertImage reduces each frame to Mono8 and builds a heatmap before
            // producing BGRa8. PixelFormatUpdate turns it off whenever the pixel format actually
            // changes.
            set
            {
                _enableHeatmap = value;
                NotifyPropertyChanged("EnableHeatmap");
                OnSettingsChanged?.Invoke();
            }
            get { return _enableHeatmap; }
        }

        /// <summary> Enable stretch to fit window size for display </summary>
        public bool StretchToFitEnable
        {
            // Read by the drawing worker and the snap steps to refit the display after size
            // changes. While it is on, ZoomIn, ZoomOut and ZoomTo100 do nothing.
            set
            {
                _stretchToFitEnabled = value;
                NotifyPropertyChanged("StretchToFitEnable");
                OnSettingsChanged?.Invoke();
            }
            get { return _stretchToFitEnabled; }
        }

        /// <summary> is Hold image enabled </summary>
        public bool HoldImageEnable
        {
            // Stored in the hold menu item's check state rather than in a field. StopCapture reads
            // it to decide whether to keep the last image.
            set { m_dp_contextmenu_hold.IsChecked = value; }
            get { return (bool)m_dp_contextmenu_hold.IsChecked; }
        }

        /// <summary> is Show incomplete enabled </summary>
        public bool DisplayIncomplete
        {
            set
            {
                _displayIncomplete = value;
                NotifyPropertyChanged("DisplayIncomplete");
                OnSettingsChanged?.Invoke();
            }
            get { return _displayIncomplete; }
        }

        /// <summary> Checkbox to enable polarization control </summary>
        public bool PolarizationEnable
        {
            set
            {
                _enablePolarization = value;
                NotifyPropertyChanged("PolarizationEnable");
                OnSettingsChanged?.Invoke();
            }
            get { return _enablePolarization; }
        }

        /// <summary> /// Checkbox to enable crosshair drawing </summary>
        public bool CrosshairDraw
        {
            // The flag is always stored, but the lines are shown or hidden at once only when a
            // camera is set and an image rather than the logo is on screen. Otherwise StartCapture
            // and the snap step apply the flag later through SetDrawCrosshair.
            set
            {
                _drawCrosshair = value;
                if (_camera != null && NotShowingLogo())
                {
                    SetDrawCrosshair(value);
                }
                NotifyPropertyChanged("CrosshairDraw");
                OnSettingsChanged?.Invoke();
            }
            get { return _drawCrosshair; }
        }

        /// <summary> /// Is Loupe tool enabled or not</summary>
        public bool LoupeToolEnable
        {
            // Read by the viewbox mouse handlers. ToggleLoupeTool flips the same field without
            // raising notifications.
            set
            {
                _enableLoupeTool = value;
                NotifyPropertyChanged("LoupeToolEnable");
                OnSettingsChanged?.Invoke();
            }
            get { return _enableLoupeTool; }
        }

        /// <summary>
        /// Whether the connected camera supports inference
        /// </summary>
        public bool UsingInferenceCamera
        {
            // Set by SetCamera from the availability of the InferenceEnable node. Unlike the other
            // option setters, it does not raise OnSettingsChanged.
            set
            {
                _usingInferenceCamera = value;
                NotifyPropertyChanged("UsingInferenceCamera");
            }
            get { return _usingInferenceCamera; }
        }

        public bool ShowInferenceLabel
        {
            get { return _showInferenceLabel; }
            // The single classification label is shown only when this is enabled and the network
            // is not a detection network; detection results are drawn as boxes by
            // UpdateInferenceInfo instead. SetCamera sets this from UsingInferenceCamera.
            set
            {
                _showInferenceLabel = value;
                NotifyPropertyChanged("ShowInferenceLabel");
                if (_camera != null && NotShowingLogo())
                {
                    SetInferenceLabel(_showInferenceLabel && !_isInferenceDetection, "");
                }
                OnSettingsChanged?.Invoke();
            }
        }

        ///<summary>
        /// Update GUI <-> underlying variable status.
        /// Synchornize menu item status with the underlying variable.
        ///</summary>
        public RotationAngle CurrentRotationAngle
        {
            // Routes through the menu click handlers, passing null event arguments, so the menu
            // checks, _angle and the display rotation stay in step. Unknown values are ignored.
            set
            {
                switch (value)
                {
                    case RotationAngle._0:
                        m_dp_contextmenu_0_Click(this, null);
                        break;
                    case RotationAngle._90:
                        m_dp_contextmenu_90_Click(this, null);
                        break;
                    case RotationAngle._180:
                        m_dp_contextmenu_180_Click(this, null);
                        break;
                    case RotationAngle._270:
                        m_dp_contextmenu_270_Click(this, null);
                        break;
                    default:
                        break;
                }
            }
            get { return _angle; }
        }

        ///<summary>
        /// Update GUI <-> underlying variable status.
        /// Synchornize menu item status with the underlying variable.
        ///</summary>
        public ColorProcessingAlgorithm CurrentColorProcessingMethod
        {
            // Routes through the matching menu handler, so the check marks, the library default
            // and NoColorProcessing change together. Unknown values fall back to nearest neighbor
            // fast.
            set
            {
                switch (value)
                {
                    case ColorProcessingAlgorithm.NO_COLOR_PROCESSING:
                        m_dp_contextmenu_None_Click(this, null);
                        break;
                    case ColorProcessingAlgorithm.NEAREST_NEIGHBOR_FAST:
                        m_dp_contextmenu_NearFast_Click(this, null);
                        break;
                    case ColorProcessingAlgorithm.NEAREST_NEIGHBOR_AVG:
                        m_dp_contextmenu_NearAvg_Click(this, null);
                        break;
                    case ColorProcessingAlgorithm.NEAREST_BILINEAR_INTERPOLATION:
                        m_dp_contextmenu_Bilinear_Click(this, null);
                        break;
                    case ColorProcessingAlgorithm.NEAREST_EDGE_SENSING:
                        m_dp_contextmenu_EdgeSensing_Click(this, null);
                        break;
                    case ColorProcessingAlgorithm.NEAREST_HQ_LINEAR:
                        m_dp_contextmenu_HQLinear_Click(this, null);
                        break;
                    case ColorProcessingAlgorithm.IPP:
                        m_dp_contextmenu_IPP_Click(this, null);
                        break;
                    case ColorProcessingAlgorithm.DIRECTIONAL:
                        m_dp_contextmenu_Directional_Click(this, null);
                        break;
                    case ColorProcessingAlgorithm.DIRECTIONAL_RIGOROUS:
                        m_dp_contextmenu_Rigorous_Click(this, null);
                        break;
                    case ColorProcessingAlgorithm.NEAREST_WEIGHTED_DIRECTIONAL:
                        m_dp_contextmenu_WeightedDirectional_Click(this, null);
                        break;
                    default:
                        m_dp_contextmenu_NearFast_Click(this, null);
                        break;
                }
            }
            get { return _currentColorProcessingMethod; }
        }

        /// <summary>
        /// Replaces both double-buffer bitmaps with new ones of the given size and format at 96
        /// DPI, and records the size in _lastImageSize; the convert and snap paths compare against
        /// it to detect size changes. WriteableBitmap is a dispatcher object, so callers on worker
        /// threads marshal this call to the dispatcher. On failure the error is logged and the
        /// previous bitmaps stay in place.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, UnmanagedCode = true)]
        private void InitializeRenderBitmap(int width, int height, int stride, PixelFormat pixelFormat)
        {
            try
            {
                //Go ahead and pre initalize the UnsafeBitmap object and just
                //modify its parameters on each new image received
                _renderedBitmap = new WriteableBitmap[]
                {
                    new WriteableBitmap(width, height, 96, 96, pixelFormat, null),
                    new WriteableBitmap(width, height, 96, 96, pixelFormat, null)
                };
                this._lastImageSize = new System.Windows.Size(width, height);
                GC.Collect();    // Overcomes a bitmap memory leak when using large images.
            }
            catch (Exception e)
            {
                log.Error($"{_serialNumber}Problem initializing Render Bitmap.", e);
            }
        }

        internal void RegisterImageGrabbedEvent(WPFCameraCaptureThread.RawImageGrabbedEvent grabbedEvent)
        {
        }

        internal void UnRegisterImageGrabbedEvent(WPFCameraCaptureThread.RawImageGrabbedEvent grabbedEvent)
        {
        }

        /// <summary>
        /// Writes srcImage into nextConvertedImage as BGRa8. With the heatmap enabled, the source
        /// is first converted to Mono8 and passed to the heatmap utility, and both intermediate
        /// images are disposed after the final conversion. Without the heatmap the conversion is
        /// direct. Conversion exceptions propagate to the caller.
        /// </summary>
        private void ConvertImage(IManagedImage srcImage, IManagedImage nextConvertedImage)
        {
            if (EnableHeatmap)
            {
                IManagedImage monoImage = srcImage.Convert(PixelFormatEnums.Mono8);
                IManagedImage heatmapImage = ManagedImageUtilityHeatmap.CreateHeatmap(monoImage);
                heatmapImage.Convert(nextConvertedImage, PixelFormatEnums.BGRa8);
                monoImage.Dispose();
                heatmapImage.Dispose();
            }
            else
            {
                srcImage.Convert(nextConvertedImage, PixelFormatEnums.BGRa8);
            }
        }

        /// <summary>
        /// Creates a destination image of _imageWidth by _imageHeight and converts into it. While
        /// streaming, the destination wraps the back buffer captured from the locked next bitmap,
        /// so the pixels land in the WriteableBitmap without another copy; during a snap the buffer
        /// pointer is null. When polarization is supported, the source is first turned into the
        /// image for the chosen polarization method.
        /// </summary>
        private unsafe IManagedImage GetNextConvertedImage(IManagedImage srcImage)
        {
            // Convert straight into the back buffer of the next rendered bitmap while streaming
            void* buffer = _keepAlive ? (void*)_renderedBitmapBackBuffer : null;
            IManagedImage convertedImage = new ManagedImage(_imageWidth, _imageHeight, srcImage.OffsetX, srcImage.OffsetY, PixelFormatEnums.BGRa8, buffer);
            if (PolarHandle.PolarizationSupport == PolarizationSupport.POLARSUPPORT_NOT_AVAILABLE)
            {
                ConvertImage(srcImage, convertedImage);
            }
            else
            {
                IManagedImage polarImage = PolarHandle.GetPolarizationImage(srcImage);
                ConvertImage(polarImage, convertedImage);
                polarImage.Dispose();
            }
            return convertedImage;
        }

        /// <summary>
        /// Convert loop for streaming. Each pass waits for a raw image, takes it from the capture
        /// thread, computes the scaled size under _imageScalingMutex, and recreates the bitmaps if
        /// the size changed. It then locks the next bitmap on the dispatcher to capture its back
        /// buffer, converts into it, unlocks, publishes the raw and converted images under their
        /// mutexes, flips both bitmap indices and signals the drawing worker. The attribute lets
        /// the catch blocks also see corrupted-state exceptions raised inside native conversion
        /// code.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void ConvertWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            double lastConvertTime = _processedFrameRate.GetElapsedTimeInMilliseconds();

            while (_keepAlive)
            {
                _rawImageReadyEvent.WaitOne(); //Wait for new image signal from WPFCameraCaptureThread.cs

                try
                {
                    //create our image for rendering based on the width/height of the input image
                    var sourceRaw = _cameraThread.GetRawImage(lockAndWait : true);
                    // A null result means no image was available, so the loop goes back to
                    // waiting.
                    if (sourceRaw == null)
                    {
                        continue;
                    }

                    _imageScalingMutex.WaitOne();

                    // Example: a 2448 by 2048 image with the 0.5 factors of DoLP, AoLP or glare
                    // reduction becomes 1224 by 1024.
                    _imageWidth = (uint)(sourceRaw.Width * _imageWidthScalingFactor);
                    _imageHeight = (uint)(sourceRaw.Height * _imageHeightScalingFactor);

                    _imageScalingMutex.ReleaseMutex();

                    // A zero size cannot back a bitmap, so the frame is skipped; for example, a
                    // width of 1 times 0.5 truncates to 0.
                    if (_imageHeight == 0 || _imageWidth == 0)
                    {
                        continue;
                    }

                    // Output is always BGRa8, which maps to Bgr32 at 4 bytes per pixel; for
                    // example, a width of 1224 gives a stride of 4896.
                    _pixelFormatToUse = PixelFormats.Bgr32;
                    _imageStride = (uint)(_imageWidth * 4);

                    // _lastImageSize starts at 0 by 0, so the first frame always creates the
                    // bitmaps. Because InitializeRenderBitmap updates _lastImageSize, this check
                    // fires once per size change, and _imageSizeChanged tells the drawing worker
                    // to refit.
                    if (_lastImageSize.Height != _imageHeight || _lastImageSize.Width != _imageWidth)
                    {
                        _imageSizeChanged = true;
                        if (this.Dispatcher.CheckAccess())
                        {
                            InitializeRenderBitmap((int)_imageWidth, (int)_imageHeight, (int)_imageStride, _pixelFormatToUse);
                        }
                        else
                        {
                            Dispatcher.Invoke(new Action(() => InitializeRenderBitmap((int)_imageWidth, (int)_imageHeight, (int)_imageStride, _pixelFormatToUse)));
                        }
                    }

                    // The bitmap that is not currently displayed receives the new frame.
                    var nextRenderBitmap = _renderedBitmap[_nextRenderedBitmapIndex];

                    // The bitmap belongs to the UI thread, and its back buffer may only be written
                    // between Lock and Unlock. The lock is therefore taken on the dispatcher here
                    // and released in the finally block below, after the conversion.
                    if (this.Dispatcher.CheckAccess())
                    {
                        //need to lock the buffer in our dispatcher context to ensure
                        //ownership doesn't change during the process operation.
                        nextRenderBitmap.Lock();
                        this._renderedBitmapBackBuffer = nextRenderBitmap.BackBuffer;
                    }
                    else
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                        {
                            //need to lock the buffer in our dispatcher context to ensure
                            //ownership doesn't change during the process operation.
                            nextRenderBitmap.Lock();
                            this._renderedBitmapBackBuffer = nextRenderBitmap.BackBuffer;
                        }));
                    }

                    IManagedImage nextConvertImage = null;
                    try
                    {
                        nextConvertImage = GetNextConvertedImage(sourceRaw); //Convert
                    }
                    catch (SpinnakerException spinnakerException)
                    {
                        // While streaming, a conversion error is reported through
                        // OnUpdateErrorText, the logo replaces the image, and this frame's raw
                        // image is disposed. When stopping, the error is ignored and the
                        // _keepAlive check below ends the loop.
                        if (_keepAlive)
                        {
                            log.Warn($"{_serialNumber}Convert() call failed.", spinnakerException);
                            var spinnakerExceptionString = $"{(this.EnableHeatmap ? "Cannot create a heatmap image " : "The image cannot be displayed")} "
                                + $"due to the following error:\n" + spinnakerException.Message;
                            OnUpdateErrorText.Invoke(spinnakerExceptionString);
                            DisplayLogo();
                            sourceRaw.Dispose();
                            continue;
                        }
                    }
                    finally
                    {
                        if (this.Dispatcher.CheckAccess())
                        {
                            //if we fail we at least need to unlock it
                            nextRenderBitmap.Unlock();
                        }
                        else
                        {
                            System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                            {
                                //if we fail we at least need to unlock it
                                nextRenderBitmap.Unlock();
                            }));
                        }
                    }

                    // Only frames that converted successfully are counted.
                    _processedFrameRate.UpdateFrameRate();

                    try
                    {
                        // StopCapture clears _keepAlive before taking this mutex. If a stop has
                        // begun, the worker returns here without publishing, so StopCapture's
                        // handling of _currentRawImage is always the last.
                        _currentRawImageMutex.WaitOne();
                        if (_keepAlive == false)
                        {
                            return;
                        }
                        // The previous raw image is disposed before the new one takes its place;
                        // the converted image below follows the same rule.
                        _currentRawImage?.Dispose();
                        _currentRawImage = null;
                        _currentRawImage = sourceRaw;
                    }
                    finally
                    {
                        _currentRawImageMutex.ReleaseMutex();
                    }

                    try
                    {
                        _currentConvertedImageMutex.WaitOne();
                        _currentConvertedImage?.Dispose();
                        _currentConvertedImage = null;
                        _currentConvertedImage = nextConvertImage;
                    }
                    finally
                    {
                        _currentConvertedImageMutex.ReleaseMutex();
                    }

                    // Flipping both indices makes the bitmap just written the displayed one, and
                    // the previously displayed one becomes the next target; for example, indices 0
                    // and 1 become 1 and 0.
                    this._renderedBitmapIndex = (this._renderedBitmapIndex + 1) % 2;
                    this._nextRenderedBitmapIndex = (this._nextRenderedBitmapIndex + 1) % 2;

                    //If we made it this far conversion operation was successful
                    OnUpdateErrorText.Invoke(string.Empty);

                    // The histogram receives the raw image and the converted bitmap only while its
                    // window is visible.
                    if (HistogramInSession)
                    {
                        this.HistogramControl.UpdateCameraImage(_currentRawImage, _currentConvertedImage.bitmap);
                    }
                }
                catch (Exception raw_convert_exception)
                {
                    // An unexpected error while running is logged and ends the convert loop.
                    // During shutdown the error is ignored and the loop re-checks _keepAlive.
                    if (_keepAlive)
                    {
                        log.Error($"Error in convert worker: {raw_convert_exception}");
                        return;
                    }
                    continue;
                }

                // Tells DrawingWorkerDoWork that the displayed index now points at a filled
                // bitmap.
                SetImageReadyEvent();
                OnUpdateErrorText.Invoke(string.Empty);
            }
        }


        /// <summary>
        /// Drawing loop for streaming. Each pass optionally throttles to the display frame limit,
        /// waits for a converted frame and samples the RGB value under the cursor. Then, on the UI
        /// thread, it sets the display source to the current bitmap, marks the whole bitmap dirty
        /// so WPF presents the new pixels, refits on the first frame or after a size change, and
        /// pushes stream information. With drawing disabled it shows the logo instead and still
        /// updates the information.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private unsafe void DrawingWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            _imageCounter = 0;
            // We want the snap button to auto enable after an image is captured, however, avoid the scenario where
            // the user aborts the capture sequence while or after StopCapture related events that modify Snap Enable are fired.
            // _snappedLastImage should be set only while in this DoWork thread and not anywhere else.
            _snappedLastImage = false;
            // Discards a signal left over from before the loop started, so the first draw waits
            // for a fresh frame.
            _imageReadyEvent.Reset();

            double lastDrawTime = _displayedFrameRate.GetElapsedTimeInMilliseconds();

            while (_keepAlive)
            {
                if (_limitDisplayedFPS)
                {
                    // Example: with a 40 ms interval, a frame arriving 25 ms after the last draw
                    // sleeps 40 + last - now = 15 ms before waiting.
                    if (_displayedFrameRate.GetElapsedTimeInMilliseconds() - lastDrawTime < _desiredFPSInterval)
                    {
                        double timeDifference = _desiredFPSInterval + lastDrawTime - _displayedFrameRate.GetElapsedTimeInMilliseconds();
                        Thread.Sleep((int)timeDifference);
                    }
                    _imageReadyEvent.WaitOne();
                    // The time is taken after the wait, so the interval is measured between actual
                    // draws.
                    lastDrawTime = _displayedFrameRate.GetElapsedTimeInMilliseconds();
                }
                else
                {
                    _imageReadyEvent.WaitOne();
                }

                if (_displayedFrameRate != null)
                {
                    _displayedFrameRate.UpdateFrameRate();
                }

                if (_enableDrawingImage)
                {
                    try
                    {
                        var tempTest = this._cursorPosition;

                        // Pixel sampling reads the converted BGRa8 image, so it is skipped when
                        // the library-wide default is no color processing.
                        ColorProcessingAlgorithm currentColorProcessing = ManagedImage.GetDefaultColorProcessing();
                        if (currentColorProcessing == ColorProcessingAlgorithm.NO_COLOR_PROCESSING)
                        {
                            //don't process the pixel value when no color processing is active
                        }
                        else
                        {
                            // The cursor must lie strictly inside the image, so a coordinate of
                            // exactly 0 also gives N/A.
                            if (_cursorPosition.Y > 0 && _cursorPosition.Y < _currentConvertedImage.Height &&
                                _cursorPosition.X > 0 && _cursorPosition.X < _currentConvertedImage.Width)
                            {
                                // Byte offset of the pixel: row times stride plus column times
                                // bytes per pixel. For a 640-wide BGRa8 image (stride 2560) at
                                // (10, 3) this is 3*2560 + 10*4 = 7720, with blue at 7720, green
                                // at 7721 and red at 7722.
                                int index = (int)Math.Floor(_cursorPosition.Y) * (int)_currentConvertedImage.Stride + (int)Math.Floor(_cursorPosition.X) * (int)(_currentConvertedImage.BitsPerPixel / 8);
                                byte red = _currentConvertedImage.NativeData[index + 2];
                                byte green = _currentConvertedImage.NativeData[index + 1];
                                byte blue = _currentConvertedImage.NativeData[index];
                                this.ConvertedImagePixelValue = string.Format("(RGB: {0,2:000},{1,2:000},{2,2:000})", red, green, blue);
                            }
                            else
                            {
                                this.ConvertedImagePixelValue = "(RGB: N/A, N/A, N/A)";
                            }
                        }
                    }
                    catch (Exception drawing_pixel_exception)
                    {
                        if (_keepAlive)
                        {
                            log.Error($"Error in drawing worker: {drawing_pixel_exception}");
                        }
                        continue;
                    }

                    // The convert worker creates the bitmaps on the first frame; until then there
                    // is nothing to draw.
                    if (_renderedBitmap == null)
                    {
                        if (_keepAlive)
                        {
                            log.Error($"Error in drawing worker: rendered bitmap is null");
                        }                        
                        continue;
                    }

                    // Captured once, so both dispatcher calls below work on the same bitmap even
                    // if the convert worker flips the index in the meantime.
                    var currenBitmap = _renderedBitmap[_renderedBitmapIndex];

                    //***** first handle all window input dispatcher subscribed in this thread
                    Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                    {
                        if (_keepAlive == false) return;  //just exit if we are in shutdown mode
                        try
                        {
                            //Things that only need to happen when image size changes
                            if (m_displayArea.Source != currenBitmap)
                            {
                                m_displayArea.Source = currenBitmap;
                            }
                        }
                        catch (Exception input_dispatchinng_exception)
                        {
                            log.Warn($"{_serialNumber}DrawingControl worker error.", input_dispatchinng_exception);
                        }
                    }));

                    //***** handle drawing related UI changes
                    Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                    {
                        try
                        {
                            try
                            {
                                currenBitmap.Lock();
                                // The convert worker wrote through the back buffer without marking
                                // any changes, so the whole area is marked dirty here to make WPF
                                // present the new pixels. AddDirtyRect requires the bitmap to be
                                // locked.
                                currenBitmap.AddDirtyRect(new Int32Rect(0, 0, currenBitmap.PixelWidth, currenBitmap.PixelHeight));
                            }
                            finally
                            {
                                currenBitmap.Unlock();
                            }

                            if (_imageSizeChanged || (_imageCounter == 0)) //only sitting when image size has changed and the first time
                            {
                                //Things that only need to happen when image size changes
                                if (_stretchToFitEnabled)
                                {
                                    StretchToFit();
                                }
                            }
                            // Without stretch-to-fit, the first frame starts at 100% zoom.
                            if ((_imageCounter == 0) && !_stretchToFitEnabled)
                            {
                                ZoomTo100();
                            }
                            _imageSizeChanged = false;
                        }
                        catch (Exception drawing_dispatching_exception)
                        {
                            if (_keepAlive)
                            {
                                log.Warn($"{_serialNumber}DrawingControl worker thread error.", drawing_dispatching_exception);
                            }
                        }
                        // Counted even when the layout step above failed, so the first-frame
                        // handling runs only once.
                        _imageCounter++;
                        OnUpdateImageInformation(true);
                    }));
                }
                else
                {
                    // With drawing disabled, the logo is set and fitted only once, while stream
                    // information keeps updating.
                    Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                    {
                        try
                        {
                            if (_enableDrawingImage == false)
                            {
                                if (m_displayArea.Source != _logo) //just to update the bitmap
                                {
                                    m_displayArea.Source = _logo;
                                    StretchToFit();
                                }
                            }
                            OnUpdateImageInformation(true);
                        }
                        catch (Exception paused_exception)
                        {
                            log.Warn(paused_exception);
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Switches WPF rendering between the default hardware-capable mode and software-only
        /// rendering. ProcessRenderMode is a static, process-wide setting, so it affects every
        /// window in the application.
        /// </summary>
        public void SetRenderingMethod(bool status)
        {
            if (status)
            {
                RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.Default;
            }
            else
            {
                RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            }
        }

        /// <summary>
        /// When false, UpdateBasicInfo still reports the cursor position but no longer looks up a
        /// pixel value.
        /// </summary>
        public void SetCursorTracking(bool enable)
        {
            _trackPixel = enable;
        }

        public bool IsStarted
        {
            get { return _isStarted; }
        }

        /// <summary>
        /// Limit the displayed frame rate
        /// </summary>
        public bool LimitDisplayedFPS
        {
            set { _limitDisplayedFPS = value; }
            get { return _limitDisplayedFPS; }
        }
        /// <summary>
        /// Desired interval between displayed frames in milliseconds
        /// </summary>
        public float DesiredFPSInterval
        {
            set { _desiredFPSInterval = value; }
            get { return _desiredFPSInterval; }
        }
        /// <summary>
        ///   Start receiving images of the camera
        /// </summary>
        public void Start()
        {
            // Starts streaming only once; a call while already started only reapplies the zoom and
            // enables the menus. On failure the image menus are disabled and the exception is
            // rethrown to the caller.
            Notice(log, $"{_serialNumber}Begin Acquisition.");
            try
            {
                if (!_isStarted)
                    StartCapture();
            }
            catch (Exception ex)
            {
                //Indicate a failure start...
                m_dp_contextmenu_save.IsEnabled = false;
                m_dp_contextmenu_crosshair.IsEnabled = false;
                m_dp_contextmenu_draw.IsEnabled = false;
                m_dp_contextmenu_stretch.IsEnabled = false;
                m_dp_contextmenu_rotation.IsEnabled = false;
                log.Error($"{_serialNumber}Error starting device acquisition.", ex);
                throw;
            }

            // Applies the stored zoom to the transform, so a restart shows the image at the
            // previous scale.
            scaleTransform.ScaleX = ZoomLevel;
            scaleTransform.ScaleY = ZoomLevel;

            m_dp_contextmenu_save.IsEnabled = true;
            m_dp_contextmenu_crosshair.IsEnabled = true;
            m_dp_contextmenu_draw.IsEnabled = true;
            m_dp_contextmenu_stretch.IsEnabled = true;
            m_dp_contextmenu_rotation.IsEnabled = true;
        }

        /// <summary>
        /// Starts a single-frame capture on a background worker and returns true. It returns false
        /// without doing anything while streaming is active or a previous snap is still running.
        /// The worker is created once and reused; its DoWork, ProgressChanged and
        /// RunWorkerCompleted handlers perform the capture, the drawing and the cleanup.
        /// </summary>
        public bool Snap()
        {

            if (_snapOperationWorker == null)
            {
                _snapOperationWorker = new BackgroundWorker();
                _snapOperationWorker.WorkerSupportsCancellation = true;
                _snapOperationWorker.DoWork += SnapOperationWorker_DoWork;
                _snapOperationWorker.ProgressChanged += SnapOperationWorker_ProgressChanged;
                _snapOperationWorker.RunWorkerCompleted += SnapOperationWorker_RunWorkerCompleted;
                _snapOperationWorker.WorkerReportsProgress = true;
                _snapOperationWorker.WorkerSupportsCancellation = true;
            }

            if (!_isStarted && (_snapOperationWorker.IsBusy == false))
            {
                m_dp_contextmenu_save.IsEnabled = true;
                m_dp_contextmenu_crosshair.IsEnabled = true;
                m_dp_contextmenu_draw.IsEnabled = true;
                m_dp_contextmenu_stretch.IsEnabled = true;
                m_dp_contextmenu_rotation.IsEnabled = true;
                _snapOperationWorker.RunWorkerAsync();
            }
            else
            {
                return false; //we are already capturing
            }
            return true;
        }

        /// <summary>
        /// Final step of a snap. It records that a snapped image exists, ends an acquisition left
        /// open by a cancelled or failed snap, and shows any worker error in a message box. It then
        /// refits or reapplies the zoom, updates stream information and raises
        /// OnSnapOperationFinished. Whatever the outcome, it finally restores the acquisition mode
        /// saved before the snap.
        /// </summary>
        private void SnapOperationWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                _snappedLastImage = true;
                if (_capturingImage == true)
                {
                    try
                    {
                        _camera.EndAcquisition();
                    }
                    catch (Exception endAquireEx)
                    {
                        log.Error($"{_serialNumber}There was a problem stopping acquisition.", endAquireEx);
                    }
                }
                if (e.Error != null)
                {
                    // Rethrown so the shared catch below logs it and shows the message box.
                    throw e.Error;
                }
                if (_stretchToFitEnabled)
                {
                    StretchToFit();
                }
                else
                {
                    scaleTransform.ScaleX = ZoomLevel;
                    scaleTransform.ScaleY = ZoomLevel;
                }

                OnUpdateImageInformation();
            }
            catch (Exception getNextImageException)
            {
                log.Error($"{_serialNumber}Snap operation error.", getNextImageException);
                MessageBox.Show(getNextImageException.Message, "Snap Operation Incomplete", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                OnSnapOperationFinished?.Invoke();

                if (_camera.AcquisitionMode != null &&
                    _camera.AcquisitionMode.IsWritable &&
                    _camera.AcquisitionMode.IsReadable)
                {
                    _camera.AcquisitionMode.Value = _tempAcquisitionNodeValue;
                }
                Notice(log, $"{_serialNumber}Snap operation finished. Set acquisition mode back to {_tempAcquisitionNodeValue.String}.");
            }
        }

        /// <summary>
        /// Raised through the synchronization context captured when Snap started the worker, which
        /// is the UI thread when Snap is called from it, with the converted snapped image as
        /// UserState. With drawing enabled, it shows the current bitmap, applies the stored
        /// rotation, copies the pixels in with WritePixels using the image's own stride, refits if
        /// needed and redraws the crosshair. The histogram and an active recording also receive the
        /// image.
        /// </summary>
        private unsafe void SnapOperationWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                if (_enableDrawingImage == true)
                {
                    var renderer = _renderedBitmap[_renderedBitmapIndex];
                    m_displayArea.Source = renderer;
                    rotateTransform.Angle = _rotationAngle;

                    var imageToConvert = e.UserState as ManagedImage;
                    // Buffer size is stride times height; for example, a 1224-wide BGRa8 image
                    // with 1024 rows gives 4896 * 1024 = 5013504 bytes.
                    int totalBufferSize = (int)(imageToConvert.Stride * imageToConvert.Height);
                    renderer.WritePixels(new Int32Rect(0, 0, (int)_imageWidth, (int)_imageHeight), (IntPtr)imageToConvert.NativeData, totalBufferSize, (int)imageToConvert.Stride);

                    if (_stretchToFitEnabled)
                    {
                        StretchToFit();
                    }

                    _imageSizeChanged = false;
                    OnUpdateImageInformation();
                    SetDrawCrosshair(CrosshairDraw);
                    if (_histogramWindow != null && _histogramWindow.IsVisible && _currentRawImage != null && _currentConvertedImage.bitmap != null)
                        _histogramControl.UpdateCameraImage(_currentRawImage, _currentConvertedImage.bitmap);
                }

                if (_histogramWindow != null && _histogramWindow.IsVisible && _currentRawImage != null && _currentConvertedImage.bitmap != null)
                    _histogramControl.UpdateCameraImage(_currentRawImage, _currentConvertedImage.bitmap);

                if (RecordingInProgress)
                {
                    this.RecorderControl.AppendImage(_currentConvertedImage);
                }
            }
            catch (Exception snap_drawing_exception)
            {
                log.Error($"{_serialNumber}Snap operation error.", snap_drawing_exception);
            }
        }

        /// <summary>
        /// Performs a one-frame capture on the worker thread. It switches the camera's acquisition
        /// mode to the first entry whose symbolic name contains "single" in any case, begins
        /// acquisition on the dispatcher, waits for one image and deep-copies it into
        /// _currentRawImage. It then ends acquisition, converts the image, prepares the bitmaps and
        /// hands the converted image to ProgressChanged. Cancellation requested by StopCapture is
        /// checked between steps, so a stopped snap does not draw.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void SnapOperationWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Need to try setting the Settings > AcquisitionMode of the camera to "SingleFrame". This makes sure we capture a single image.
            BackgroundWorker bgWorker = sender as BackgroundWorker;

            try
            {
                if (_camera.AcquisitionMode != null &&
                    _camera.AcquisitionMode.IsWritable &&
                    _camera.AcquisitionMode.IsReadable)
                {
                    // Saved so the completion handler can put the camera back into its previous
                    // mode.
                    _tempAcquisitionNodeValue = _camera.AcquisitionMode.Value;
                    foreach (var entry in _camera.AcquisitionMode.Entries)
                    {
                        if (entry.Symbolic.ToLower().Contains("single"))
                        {
                            _camera.AcquisitionMode.Value = entry.Value;
                            break;
                        }
                    }
                }
            }
            catch (Exception e1)
            {
                log.Error($"{_serialNumber}Snap Operation: Problem setting AcquisitionMode to SingleFrame.", e1);
            }

            Notice(log, $"{_serialNumber}Snap operation started. Set acquisition mode to {_camera.AcquisitionMode.Value.String}.");
            if (bgWorker.CancellationPending)
            {
                return; //need to get out before we overwrite snap button state
            }
            this.Dispatcher.Invoke(DispatcherPriority.Normal, (ThreadStart)delegate
            {
                _camera.BeginAcquisition();
                _capturingImage = true;
            });

            // Blocks the worker until the camera delivers the frame.
            var tempRawImage = _camera.GetNextImage();

            if (bgWorker.CancellationPending)
            {
                return; //need to get out before we overwrite snap button state
            }
            try
            {
                _currentRawImageMutex.WaitOne();
                _currentRawImage?.Dispose();
                _currentRawImage = null;
                // The frame is copied into a control-owned ManagedImage, so tempRawImage can be
                // released below while the copy stays usable.
                _currentRawImage = new ManagedImage();

                _currentRawImage.DeepCopy(tempRawImage);

                _imageScalingMutex.WaitOne();

                _imageHeight = (uint)(_currentRawImage.Height * _imageHeightScalingFactor);
                _imageWidth = (uint)(_currentRawImage.Width * _imageWidthScalingFactor);

                _imageScalingMutex.ReleaseMutex();
            }
            finally
            {
                _currentRawImageMutex.ReleaseMutex();
            }

            tempRawImage.Release();
            if (bgWorker.CancellationPending)
            {
                return; //need to get out before we overwrite snap button state
            }
            try
            {
                _camera.EndAcquisition();
            }
            catch (Exception endAcquireException)
            {
                log.Error($"{_serialNumber}There was a problem stopping acquisition.", endAcquireException);
            }

            _capturingImage = false;
            try
            {
                // _keepAlive is false during a snap, so the converted image is not tied to a
                // bitmap's back buffer; ProgressChanged copies it into the bitmap instead.
                _currentConvertedImage = GetNextConvertedImage(_currentRawImage);
            }
            catch (SpinnakerException spinnakerException)
            {
                log.Warn($"{_serialNumber}Convert() call failed.", spinnakerException);
                var spinnakerExceptionString = $"{(this.EnableHeatmap ? "Cannot create a heatmap image" : "The image cannot be displayed")}" 
                    + $" due to the following error:\n" + spinnakerException.Message;

                OnUpdateErrorText.Invoke(spinnakerExceptionString);
                DisplayLogo();
                return;
            }

            // A capture thread is created even though nothing streams, because
            // OnUpdateImageInformation only reports when one exists and reads the chunk data and
            // image info from it.
            if (_cameraThread == null)
            {
                _cameraThread = new WPFCameraCaptureThread(_camera, this);
            }

            OnUpdateErrorText.Invoke(string.Empty);

            _cameraThread.RawImageChunkData = _currentRawImage.ChunkData;
            _imageWidth = _currentConvertedImage.Width;
            _imageHeight = _currentConvertedImage.Height;

            var tempImageInfo = new ImageInfo();
            tempImageInfo.Width = _imageWidth;
            tempImageInfo.Height = _imageHeight;
            tempImageInfo.PixelFormat = _currentRawImage.PixelFormatName;
            tempImageInfo.BPP = _currentRawImage.BitsPerPixel;
            tempImageInfo.FrameId = _currentRawImage.FrameID;
            tempImageInfo.Timestamp = _currentRawImage.TimeStamp;

            _cameraThread.RawImageInfo = tempImageInfo;

            if (bgWorker.CancellationPending)
            {
                return; //need to get out before we overwrite snap button state
            }
            // Maps the converted format to a WPF pixel format. GetNextConvertedImage always
            // produces BGRa8, so Bgr32 is the usual result.
            switch (_currentConvertedImage.PixelFormat)
            {
                case PixelFormatEnums.BGR8:
                    _pixelFormatToUse = PixelFormats.Bgr24;
                    break;
                case PixelFormatEnums.BGRa8:
                    _pixelFormatToUse = PixelFormats.Bgr32;
                    break;
                case PixelFormatEnums.Mono8:
                case PixelFormatEnums.Polarized8:
                    _pixelFormatToUse = PixelFormats.Gray8;
                    break;
                default:
                    _pixelFormatToUse = PixelFormats.Default;
                    break;
            }
            // The bitmaps are created when none exist. Because that also updates _lastImageSize,
            // the size check below then recreates them only when an existing pair has a different
            // size.
            if (_renderedBitmap == null)
            {
                if (this.Dispatcher.CheckAccess())
                {
                    InitializeRenderBitmap((int)_imageWidth, (int)_imageHeight, (int)_currentConvertedImage.Stride, _pixelFormatToUse);
                }
                else
                {
                    Dispatcher.Invoke(new Action(() =>
                        InitializeRenderBitmap((int)_imageWidth, (int)_imageHeight, (int)_currentConvertedImage.Stride, _pixelFormatToUse)));
                }
            }
            if ((_lastImageSize.Height != _imageHeight) || (_lastImageSize.Width != _imageWidth))
            {
                _imageSizeChanged = true;
                //got to do ini in this thread because its the one that does the drawing
                if (this.Dispatcher.CheckAccess())
                {
                    InitializeRenderBitmap((int)_imageWidth, (int)_imageHeight, (int)_currentConvertedImage.Stride, _pixelFormatToUse);
                }
                else
                {
                    Dispatcher.Invoke(new Action(() =>
                               InitializeRenderBitmap((int)_imageWidth, (int)_imageHeight, (int)_currentConvertedImage.Stride, _pixelFormatToUse)));
                }
            }
            // Hands the converted image to SnapOperationWorker_ProgressChanged through the
            // worker's synchronization context.
            bgWorker.ReportProgress(0, _currentConvertedImage);
        }

        ///<summary>
        ///Stop receiving images of the camera
        ///</summary>
        public bool Stop()
        {
            // Stops streaming or a running snap. Saving stays enabled only when the hold option
            // keeps the last image on screen. Always returns true.
            StopCapture();
            _capturingImage = false;
            if ((bool)m_dp_contextmenu_hold.IsChecked)
            {
                m_dp_contextmenu_save.IsEnabled = true;
            }
            else
            {
                m_dp_contextmenu_save.IsEnabled = false;
            }
            return true;
        }

        /// <summary>
        /// Reports whether saving is currently enabled; after Stop this reflects the hold option.
        /// </summary>
        public bool GetImageHoldingStatus()
        {
            return m_dp_contextmenu_save.IsEnabled;
        }

        /// <summary>
        /// Disconnect from a camera
        /// </summary>
        public void Disconnect()
        {
            // Order matters here. The pixel format callback is removed while _camera is still set,
            // because UnRegisterPixelFormatCallback does nothing once it is null. Capture is
            // stopped and the helper windows are closed before the camera reference and bitmaps
            // are dropped.
            UnRegisterPixelFormatCallback();
            if (_capturingImage) Stop();

            if (_recordingWindow != null && _recordingWindow.IsVisible)
                _recordingWindow.Close();

            if (_histogramWindow != null && _histogramWindow.IsVisible)
                _histogramWindow.Close();

            if (_heatMapControl != null && _heatMapControl.IsVisible)
                _heatMapControl.Close();

            _camera = null;
            try
            {
                // With the bitmaps dropped, the next stream or snap creates new ones.
                _renderedBitmap = null;
                System.GC.Collect();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the recorder window on first use, then shows or hides it. The window's Closing
        /// handler hides it instead of closing it, so the same instance is reused.
        /// </summary>
        public void ToggleRecordingWindow()
        {
            if (_recordingWindow == null)
            {
                CreateRecorderWindow();
            }

            if (this._recordingWindow.IsVisible)
                this._recordingWindow.Hide();
            else
                this._recordingWindow.Show();
        }

        /// <summary>
        /// Creates the histogram window on first use and toggles its visibility. When it is shown
        /// while stopped with hold on, it is filled from the held raw and converted images, since
        /// no worker will push a new frame.
        /// </summary>
        public void ToggleHistogramWindow()
        {
            if (_histogramWindow == null)
            {
                CreateHistogramWindow();
            }

            if (_histogramWindow.IsVisible)
            {
                _histogramWindow.Hide();
                return;
            }

            _histogramWindow.Show();
            //If camera not running with hold on - try to display the histogram window from the last held image
            if (!_isStarted)
                if (!_keepAlive)
                    if (m_dp_contextmenu_hold.IsChecked == true)
                        if (_currentRawImage != null && _currentConvertedImage != null)
                            _histogramControl.UpdateCameraImage(_currentRawImage, _currentConvertedImage.bitmap);
        }

        public void SaveImage()
        {
            SaveImageFile(_saveImageAsDisplayed);
        }

        /// <summary>
        /// Switches the display to the logo on the UI thread and can be called from any thread. It
        /// also subscribes scrollViewer_Loaded, which fits the logo when the scroll viewer loads.
        /// </summary>
        private void DisplayLogo()
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, (ThreadStart)delegate
            {
                m_displayArea.Source = _logo;
                m_displayArea.UpdateLayout();
                scrollviewer.Loaded += new RoutedEventHandler(scrollViewer_Loaded);
            });
        }

        /// <summary>
        /// Attaches a camera and prepares a new session: log prefix from the device id, pixel
        /// format callback, fresh workers, inference detection, and then either streaming or the
        /// logo. Returns true in both cases; a failure in Start propagates to the caller.
        /// </summary>
        public bool SetCamera(IManagedCamera camera, bool BeginAcquisition = true)
        {
            _devInfo = new DeviceInformation(camera.GetTLDeviceNodeMap());
            if (!string.IsNullOrEmpty(_devInfo.DeviceID))
            {
                // Prefix added to log lines; for example, a device id of 12345 gives "[SN:12345]
                // ".
                _serialNumber = $"[SN:{_devInfo.DeviceID}] ";
            }
            else
            {
                _serialNumber = "";
            }

            if (_isCameraCapturing)
            {
                StopCapture();
            }

            _camera = camera;
            // Registers only while _nodeMap is still null, and applies the current pixel format to
            // the menus and the polarization mode right away.
            RegisterPixelFormatCallback();

            //create new backgroundworkers since they can only run once
            _convertWorker = new BackgroundWorker();
            _convertWorker.DoWork += ConvertWorkerDoWork;
            _convertWorker.WorkerSupportsCancellation = true;

            _drawingWorker = new BackgroundWorker();
            _drawingWorker.DoWork += DrawingWorkerDoWork;
            _drawingWorker.WorkerSupportsCancellation = true;

            // Set UsingInference settings
            if (camera != null && camera.IsInitialized())
            {
                try
                {
                    var nodeMap = camera.GetNodeMap();
                    if (nodeMap != null)
                    {
                        // A camera without this feature reports it as unavailable or makes the
                        // lookup throw; both cases leave UsingInferenceCamera false.
                        var inferenceNodeEnable = nodeMap.GetNode<IBool>("InferenceEnable");
                        this.UsingInferenceCamera = inferenceNodeEnable.IsAvailable;
                    }
                }
                catch (Exception)
                {
                    this.UsingInferenceCamera = false;
                }
            }

            this.ShowInferenceLabel = this.UsingInferenceCamera;

            if (BeginAcquisition == false)
            {
                DisplayLogo();
                InitializeUI();
                return true;
            }

            Start();
            InitializeUI();
            return true;
        }

        /// <summary>
        /// One-shot fit of the logo: after the first run the handler is removed and the flag blocks
        /// any repeat. Removing a newly created delegate works because delegates compare by target
        /// and method.
        /// </summary>
        private void scrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_scrollViewerResizeHandled)
            {
                StretchToFit();
                scrollviewer.Loaded -= new RoutedEventHandler(scrollViewer_Loaded);
                _scrollViewerResizeHandled = true;
            }
        }

        /// <summary>
        /// When a camera is set, stops the capture thread and then the workers. Errors are logged
        /// at debug level and not rethrown.
        /// </summary>
        public void CleanUp()
        {
            if (_camera == null)
            {
                return;
            }
            try
            {
                if (_cameraThread != null)
                {
                    // only stop the camera capture threads if they are actively running
                    _cameraThread.StopCapture();
                }                
                StopCapture();
            }
            catch (Exception cleanupEx)
            {
                log.Debug($"{_serialNumber}There was a problem stopping capturing.", cleanupEx);
            }
        }

        public void EnableDrawImage(bool drawImage)
        {
            DrawImageEnable = drawImage;
        }

        /// <summary>
        /// Positions the lines for the current display size before showing them; hiding leaves the
        /// positions untouched.
        /// </summary>
        internal void PaintCrosshair(bool visibility)
        {
            if (visibility)
            {
                MoveCrossHair();
                _vertical.Visibility = Visibility.Visible;
                _horizontal.Visibility = Visibility.Visible;
            }
            else
            {
                _vertical.Visibility = Visibility.Hidden;
                _horizontal.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Stores the flag and applies it at once, unlike the CrosshairDraw setter, which also
        /// requires a displayed image.
        /// </summary>
        public void SetDrawCrosshair(bool enabled)
        {
            _drawCrosshair = enabled;
            PaintCrosshair(_drawCrosshair);
        }

        /// <summary>
        /// Called by the mouse wheel handler before stretch-to-fit is unchecked. The stored
        /// direction decides how SetStretchToFit(false) rounds the zoom.
        /// </summary>
        public void SetZoomStretchToFit(bool zoomIn)
        {
            _zoomStretchToFit = true;
            _zoomIn = zoomIn;
        }

        /// <summary>
        /// Turning stretch-to-fit on remembers the current zoom and fits the image. Turning it off
        /// either restores the remembered zoom or, when leaving through the mouse wheel, rounds the
        /// zoom onto the step grid of its band. In both cases the viewport center is then recorded
        /// as the anchor for the scroll correction.
        /// </summary>
        public void SetStretchToFit(bool enabled)
        {
            try
            {
                StretchToFitEnable = enabled;
                if (enabled)
                {
                    _oldZoomLevel = ZoomLevel;
                    StretchToFit();
                }
                else
                {
                    if (_zoomStretchToFit)
                    {
                        for (int i = 0; i < _zoomRange.Length; i++)
                        {
                            if (ZoomLevel >= _zoomRange[i])
                            {
                                _lowerZoomIndex = i;
                            }
                        }
                        // Example: at a fitted zoom of 0.73 the band index is 1 and the step
                        // 0.125, which leaves a remainder of 0.105. Zooming in rounds down to
                        // 0.625 and zooming out rounds up to 0.75, so a following CalculateZoom
                        // step lands on 0.75 or 0.625 respectively.
                        double diff = _zoomRate[_lowerZoomIndex];
                        double temp = ZoomLevel % diff;
                        ZoomLevel = ZoomLevel - (_zoomIn ? temp : (temp - diff));
                    }
                    else
                    {
                        ZoomLevel = _oldZoomLevel;
                    }
                    scaleTransform.ScaleX = ZoomLevel;
                    scaleTransform.ScaleY = ZoomLevel;
                    Point currentCenterOfViewport = new Point(scrollviewer.ViewportWidth / 2,
                        scrollviewer.ViewportHeight / 2);
                    _lastCenterPositionOnTarget = scrollviewer.TranslatePoint(currentCenterOfViewport, imagegrid);
                }
            }
            catch (Exception stretchEx)
            {
                log.Warn("Problem performing stretch to fit", stretchEx);
            }
        }

        ///<summary>
        /// Set the rotation angle of the image display area.
        /// NOTE: This does not do anything to the actual image
        ///</summary>
        public void SetRotationAngle(uint angle)
        {
            // Rotates the display transform and records the angle. Unlike the enum overload, it
            // also rotates the logo and does not raise OnSettingsChanged.
            rotateTransform.Angle = angle;
            _rotationAngle = angle;
        }

        ///<summary>
        /// Set the rotation angle of the image display area
        ///</summary>
        public void SetRotationAngle(RotationAngle angle)
        {
            // The logo is never rotated, but the angle is stored so it takes effect once an image
            // replaces the logo. Any other enum value throws.
            switch (angle)
            {
                case RotationAngle._0:
                    if (m_displayArea.Source != _logo)
                        rotateTransform.Angle = 0;
                    _rotationAngle = 0;
                    break;
                case RotationAngle._90:
                    if (m_displayArea.Source != _logo)
                        rotateTransform.Angle = 90;
                    _rotationAngle = 90;
                    break;
                case RotationAngle._180:
                    if (m_displayArea.Source != _logo)
                        rotateTransform.Angle = 180;
                    _rotationAngle = 180;
                    break;
                case RotationAngle._270:
                    if (m_displayArea.Source != _logo)
                        rotateTransform.Angle = 270;
                    _rotationAngle = 270;
                    break;
                default:
                    throw new InvalidEnumArgumentException("Invalid rotation angle.");
            }
            OnSettingsChanged?.Invoke();
        }

        /// <summary>
        /// Turn ON/OFF the display of inference confidence
        /// For cameras that support inference only
        /// </summary>
        /// <param name="enabled">Turn the inference label ON (True) / OFF (False)</param>
        /// <param name="labelText">Inference label text to be displayed</param>
        public void SetInferenceLabel(bool enabled, string labelText)
        {
            // An empty labelText only changes visibility and keeps the previous text and styling.
            // A non-empty one also reapplies the current font settings, so changed settings reach
            // the label with the next result.
            _inferenceTextLabel.Visibility = enabled ? Visibility.Visible : Visibility.Hidden;

            if (labelText.Length != 0)
            {
                _inferenceTextLabel.Text = labelText;
                _inferenceTextLabel.FontSize = _inferenceLabelFontSize;
                _inferenceTextLabel.FontFamily = _inferenceLabelFontFamily;
                _inferenceTextLabel.Foreground = _inferenceLabelFontColor;
            }
        }

        /// <summary>
        /// Returns the TextBox that is used to display inference.
        /// E.g: Inference Class and Confidence
        /// </summary>
        /// <returns>Inference Display Text Box</returns>
        public TextBlock GetInferenceLabel()
        {
            return _inferenceTextLabel;
        }

        public void ClearInferenceBoundingBoxes()
        {
            // Removes children from the end, so the remaining children keep their indices.
            while (imagegrid.Children.Count > _preCreateImageGridChildrenCount)
                imagegrid.Children.RemoveAt(imagegrid.Children.Count - 1);
        }

        /// <summary>
        /// Adds a label at the top-left corner and a box sized by the absolute corner differences.
        /// For example, corners (10, 20) and (110, 70) give a 100 by 50 box at margin (10, 20).
        /// Both elements ignore hit testing, so they never intercept panning, and
        /// UpdateInferenceInfo clears them on every update.
        /// </summary>
        public void AddInferenceRectangleBoundingBox(string labelText, Point topLeft, Point bottomRight)
        {
            //Draw Text Label
            var labelTextBlock = new TextBlock();
            labelTextBlock.Text = labelText;
            labelTextBlock.FontSize = _inferenceLabelFontSize;
            labelTextBlock.FontFamily = _inferenceLabelFontFamily;
            labelTextBlock.Foreground = _inferenceLabelFontColor;
            labelTextBlock.Visibility = Visibility.Visible;
            labelTextBlock.Margin = new Thickness(topLeft.X, topLeft.Y, 0.0, 0.0);
            labelTextBlock.IsHitTestVisible = false;
            imagegrid.Children.Add(labelTextBlock);

            //Draw outline
            var innerRetangle = new System.Windows.Shapes.Rectangle();
            innerRetangle.Stroke = _inferenceLabelFontColor;
            innerRetangle.StrokeThickness = _inferenceBoundingBoxThickness;
            innerRetangle.IsHitTestVisible = false;
            innerRetangle.Stretch = Stretch.Fill;
            innerRetangle.LayoutTransform = (Transform)imagegrid.LayoutTransform.Inverse; //so the outline line doesn't scale with the image.

            var boundingBox = new Grid();
            boundingBox.HorizontalAlignment = HorizontalAlignment.Left;
            boundingBox.VerticalAlignment = VerticalAlignment.Top;
            boundingBox.Height = Math.Abs(bottomRight.Y - topLeft.Y);
            boundingBox.Width = Math.Abs(bottomRight.X - topLeft.X);
            boundingBox.Margin = new Thickness(topLeft.X, topLeft.Y, 0.0, 0.0);
            boundingBox.Visibility = Visibility.Visible;
            boundingBox.IsHitTestVisible = false;
            boundingBox.Children.Add(innerRetangle);

            imagegrid.Children.Add(boundingBox);
        }

        internal delegate void SnapOperationFinishedEvent();

        internal delegate void UpdateErrorTextEvent(string messageText);

        internal delegate void UpdateStreamInformationEvent(ImageStreamInformation information);

        /// <summary>
        /// OnUpdateStreamInformation carries the tracker's latest stream information from
        /// OnUpdateImageInformation. OnUpdateErrorText receives an empty string after each
        /// successful conversion and a message when a conversion fails. OnSnapOperationFinished
        /// fires when a snap completes or is cancelled by StopCapture.
        /// </summary>
        internal event UpdateStreamInformationEvent OnUpdateStreamInformation;

        internal event SnapOperationFinishedEvent OnSnapOperationFinished;

        internal event UpdateErrorTextEvent OnUpdateErrorText;

        private void InitializeUI()
        {
            InitializeStreamInformation();
        }

        /// <summary>
        /// A new tracker is created for each camera, so information from a previous camera does not
        /// carry over.
        /// </summary>
        private void InitializeStreamInformation()
        {
            _informationTracker = new StreamInformationTracker();
        }

        /// <summary>
        /// Save the current raw or displayed image to a file chosen by the user
        /// </summary>
        private unsafe void SaveImageFile(bool saveImageAsDisplayed)
        {
            // The current image is deep-copied under its mutex before the dialog opens, so
            // streaming can keep replacing the shared images while the user picks a file.
            // FilterIndex is 1-based and follows the filter order set in the constructor. PGM
            // accepts only Mono8 or Mono16, and the all-files entry is rejected. Any failure is
            // logged and shown in a message box.
            try
            {
                IManagedImage fileImage = new ManagedImage();                

                if (saveImageAsDisplayed)
                {
                    try
                    {
                        _currentConvertedImageMutex.WaitOne();
                        fileImage.DeepCopy(_currentConvertedImage);
                    }
                    finally
                    {
                        _currentConvertedImageMutex.ReleaseMutex();
                    }
                }
                else
                {
                    try
                    {
                        _currentRawImageMutex.WaitOne();
                        fileImage.DeepCopy(_currentRawImage);
                    }
                    finally
                    {
                        _currentRawImageMutex.ReleaseMutex();
                    }
                }

                if (_saveImageDialog.ShowDialog() == WF.DialogResult.OK)
                {
                    switch (_saveImageDialog.FilterIndex)
                    {
                        // Bitmap
                        case 1:
                        // Portable pixel map
                        case 2:
                            break;
                        // Portable gray map
                        case 3:
                            if (fileImage.PixelFormat != PixelFormatEnums.Mono8 && fileImage.PixelFormat != PixelFormatEnums.Mono16)
                            {
                                const string strWarning = "Non mono / raw images cannot be saved as PGM.\nPlease use Mono8 or Mono16 format.";
                                WF.MessageBox.Show(strWarning, @"Invalid file format", WF.MessageBoxButtons.OK, WF.MessageBoxIcon.Error);
                                return;
                            }
                            break;
                        // Jpeg
                        case 4:
                        // Tiff
                        case 5:
                        // Png
                        case 6:
                            break;
                        // Raw
                        case 7:
                            break;
                        default:
                            WF.MessageBox.Show("Unknown file format specified.", @"Invalid file format", WF.MessageBoxButtons.OK, WF.MessageBoxIcon.Error);
                            return;

                    }
                    fileImage.Save(_saveImageDialog.FileName);
                }

                fileImage?.Dispose();
            }
            catch (Exception e)
            {
                log.Error($"{_serialNumber}Unable to save the image file.", e);
                var message = String.Format("Unable to save the image file. {0}", e.Message);
                WF.MessageBox.Show(message, @"Invalid file format", WF.MessageBoxButtons.OK, WF.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads the InferenceNetworkTypeSelector node and also stores the node map in _nodeMap.
        /// Any failure to read the node, such as on a camera without inference, falls back to
        /// classification mode.
        /// </summary>
        private void UpdateInferenceNetworkType()
        {
            // Check to see which inference network type is being used
            // Classification returns [Confidence, ClassID]
            // Detection returns multiple Bounding Boxes
            try
            {
                _nodeMap = _camera.GetNodeMap();
                var inferenceNetworkType = _nodeMap.GetNode<IEnum>("InferenceNetworkTypeSelector");
                _isInferenceDetection = ((string)inferenceNetworkType.Value == "Detection");
            }
            catch (Exception)
            {
                _isInferenceDetection = false;
            }
        }

        /// <summary>
        /// Starts a streaming session in this order: refuse if already capturing or if the drawing
        /// worker is still busy, begin camera acquisition, set _keepAlive before starting the
        /// convert and drawing workers so their loops run, start or reuse the capture thread, then
        /// apply the inference and crosshair state. The started flags are set last, so any
        /// exception leaves _isCameraCapturing and _isStarted false and is rethrown.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void StartCapture()
        {
            if (_isCameraCapturing)
            {
                log.Error($"{_serialNumber}Device is already capturing images.");
                throw new Exception("Device is already capturing images.");
            }

            // IsReady is false while the drawing worker from a previous session has not finished.
            if (!IsReady())
            {
                throw new SpinnakerException("ImageDrawingControl is not ready. Please try again later.");
            }

            // Begin fetching images from the camera and add them to the queue
            try
            {
                _camera.BeginAcquisition();
                _capturingImage = true;
                _keepAlive = true;

                _drawingWorker?.Dispose();
                _convertWorker?.RunWorkerAsync();
                rotateTransform.Angle = _rotationAngle;

                _imageReadyEvent?.Dispose();   //clear last event that may already be flagged to avoid conditions that will draw an incmoplete last image;
                _drawingWorker?.Dispose();
                _imageReadyEvent = new AutoResetEvent(false); //reset the event flag for the new thread
                _drawingWorker.RunWorkerAsync(); //our worker kicks of to start it's function work
                SetDrawCrosshair(CrosshairDraw);
            }
            catch (Exception beginAcqisitionException)
            {
                log.Error($"{_serialNumber}StartCapture() fail.", beginAcqisitionException);
                throw;
            }

            if (_cameraThread == null)
            {
                _cameraThread = new WPFCameraCaptureThread(_camera, this);
            }

            // Attempt to start the grab thread
            if (!_cameraThread.IsRunning())
            {
                try
                {
                    _cameraThread.StartCapture();
                }
                catch (Exception thread_exception)
                {
                    log.Error($"{_serialNumber}Failed to start camera grab thread.", thread_exception);
                    throw;
                }
            }
            else
            {
                log.Error($"{_serialNumber}Grab thread is already running!");
                // Streaming continues with the thread that is already running; the user is told
                // through a message box.
                MessageBox.Show("Grab thread is already running!");
            }

            UpdateInferenceNetworkType();
            SetDrawCrosshair(CrosshairDraw);
            SetInferenceLabel(this.ShowInferenceLabel && !_isInferenceDetection, "");
            ClearInferenceBoundingBoxes();
            _isCameraCapturing = true;
            _isStarted = true;
        }

        /// <summary>
        /// Ends a streaming session or a running snap. It cancels the snap, clears _keepAlive and
        /// wakes both workers through their events so their loops exit. It then keeps or drops the
        /// last raw image according to the hold option, stops and disposes the capture thread, and
        /// either shows the logo or redraws the held frame. It returns at once when neither
        /// streaming nor a snap is active.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private unsafe void StopCapture()
        {
            if (!_isCameraCapturing && (_snapOperationWorker == null || (_snapOperationWorker != null && !_snapOperationWorker.IsBusy)))
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(DispatcherPriority.Normal, (ThreadStart)delegate
                {
                    StopCapture();
                });
            }

            Notice(log, $"{_serialNumber}End Acquisition.");
            if (_snapOperationWorker != null && _snapOperationWorker.IsBusy)
            {
                _snapOperationWorker.CancelAsync();
                OnSnapOperationFinished?.Invoke();
            }
            _isStarted = false;

            // Tell the DoWork functions of the workers it's OK to quit
            _keepAlive = false;

            // Setting the events after _keepAlive is cleared lets a worker blocked in WaitOne
            // return and see the cleared flag.
            if (_drawingWorker.IsBusy)
            {
                _drawingWorker.CancelAsync();
                this.SetImageReadyEvent();
            }

            if (_convertWorker.IsBusy)
            {
                _convertWorker.CancelAsync();
                _rawImageReadyEvent.Set();
            }

            try
            {
                _currentRawImageMutex.WaitOne();
                // With hold on, the raw image is replaced by a control-owned deep copy; without
                // hold it is disposed.
                if (HoldImageEnable)
                {
                    var newFileImage = new ManagedImage();
                    newFileImage.DeepCopy(_currentRawImage);
                    _currentRawImage.Dispose();
                    _currentRawImage = null;
                    _currentRawImage = new ManagedImage();
                    _currentRawImage.DeepCopy(newFileImage);
                }
                else
                {
                    _currentRawImage?.Dispose();
                    _currentRawImage = null;
                }
            }
            catch (Exception e)
            {
                log.Error($"Problem creating converted image in StopCapture(). {e.Message}");
            }
            finally
            {
                _currentRawImageMutex.ReleaseMutex();
            }

            if (_cameraThread != null)
            {
                _cameraThread.StopCapture();
            }

            try
            {
                if (_snapOperationWorker != null && _snapOperationWorker.IsBusy)
                {
                    _snapOperationWorker.CancelAsync();
                }
            }
            catch (Exception e)
            {
                log.Warn($"{_serialNumber}Failed to stop snap operation", e);
            }

            // Shut down the finished WPFCameraCaptureThread.
            if (_cameraThread != null)
            {
                _cameraThread.Dispose();
                _cameraThread = null;
            }

            // if we are not holding the image show the logo
            if (!(bool)m_dp_contextmenu_hold.IsChecked || _imageCounter == 0)
            {
                // The logo is also shown when no frame has been drawn yet, even with hold on,
                // because there is nothing to hold.
                m_displayArea.Source = null;
                m_displayArea.Source = _logo;
                m_displayArea.UpdateLayout();
                PaintCrosshair(false);
                this.SetInferenceLabel(false, "");
                this.ClearInferenceBoundingBoxes();
            }

            // Rewrites the last converted frame into the displayed bitmap, so the held image stays
            // on screen.
            if ((bool)m_dp_contextmenu_hold.IsChecked && _currentConvertedImage != null)
            {
                try
                {
                    int totalBufferSize = (int)(_currentConvertedImage.Stride * _currentConvertedImage.Height);
                    _renderedBitmap[_renderedBitmapIndex].WritePixels(new Int32Rect(0, 0, (int)_currentConvertedImage.Width, (int)_currentConvertedImage.Height), (IntPtr)_currentConvertedImage.NativeData, totalBufferSize, (int)_currentConvertedImage.Stride);
                }
                catch
                {
                }
            }

            // Whenever the logo is shown, it is fitted and unrotated.
            if (!(bool)m_dp_contextmenu_hold.IsChecked || (m_displayArea.Source == this._logo))
            {
                StretchToFit();
                rotateTransform.Angle = 0;
            }

            _isCameraCapturing = false;
        }

        /// <summary>
        /// Refreshes the inference overlays and stream statistics only when a subscriber exists and
        /// a capture thread can supply chunk data and image info. Mouse moves call it with
        /// updateTimestamp set to false.
        /// </summary>
        private void OnUpdateImageInformation(bool updateTimestamp = true)
        {
            if (OnUpdateStreamInformation != null && _cameraThread != null)
            {
                UpdateInferenceInfo(_cameraThread.RawImageChunkData);
                UpdateStreamInformation(_cameraThread.RawImageInfo, updateTimestamp);
                OnUpdateStreamInformation(_informationTracker.StreamInfo);
            }
        }

        /// <summary>
        /// Each part is updated in its own try block, so a failing query only logs a warning and
        /// the remaining parts are still updated.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void UpdateStreamInformation(ImageInfo rawImageInfo, bool updateTimeStamp)
        {
            try
            {
                if (_cameraThread != null)
                {
                    try
                    {
                        UpdateBasicInfo();
                    }
                    catch (Exception e)
                    {
                        log.Warn($"{_serialNumber}Problem updating basic info.", e);
                    }

                    try
                    {
                        _informationTracker.UpdateFrameRates(_processedFrameRate.GetFrameRate(),
                        _displayedFrameRate.GetFrameRate(), _cameraThread.GetReceivedFPS(), _cameraThread.GetCameraLeaderFPS());
                    }
                    catch (Exception e)
                    {
                        log.Warn($"{_serialNumber}Problem updating frame rates.", e);
                    }

                    try
                    {
                        _informationTracker.UpdateImageInfo(rawImageInfo);
                    }
                    catch (Exception e)
                    {
                        log.Warn($"{_serialNumber}Problem updating raw image info.", e);
                    }

                    try
                    {
                        _informationTracker.UpdateInfoData(_camera, updateTimeStamp);
                    }
                    catch (Exception e)
                    {
                        log.Warn($"{_serialNumber}Problem updating info data.", e);
                    }
                }
                else
                {
                    UpdateBasicInfo();
                }
            }
            catch (Exception e)
            {
                log.Warn($"{_serialNumber}Problem updating image information.", e);
            }
        }

        /// <summary>
        /// Builds the cursor position, pixel value, zoom and display size strings for the tracker.
        /// While streaming, it hands the cursor position to the drawing worker and takes the pixel
        /// string that worker produced. When stopped with a held or snapped image, it reads the
        /// value here: from the raw image if no color processing is set, otherwise from the
        /// converted image. With the logo shown or during a snap, the value is N/A.
        /// </summary>
        private unsafe void UpdateBasicInfo()
        {
            string cursorPositionString = string.Empty;
            string pixelValueString = "";
            try
            {
                if (DrawImageEnable)
                {
                    Point cursorPosition = Mouse.GetPosition(m_displayArea);
                    // A position of -1 on either axis is treated as no position.
                    if ((cursorPosition.X == -1) || (cursorPosition.Y == -1))
                    {
                        cursorPositionString = "X: N/A, Y: N/A";
                    }
                    else
                    {
                        // The position is clamped to the image. For example, x=-3 becomes 0, and
                        // x=2100 on a 2048-wide image becomes 2047.
                        if (cursorPosition.X < 0)
                            cursorPosition.X = 0;
                        if (cursorPosition.Y < 0)
                            cursorPosition.Y = 0;

                        if (_imageWidth != 0 && cursorPosition.X >= _imageWidth)
                        {
                            cursorPosition.X = _imageWidth - 1;
                        }
                        if (_imageHeight != 0 && cursorPosition.Y >= _imageHeight)
                        {
                            cursorPosition.Y = _imageHeight - 1;
                        }
                        cursorPositionString = string.Format("X:{0:0} , Y:{1:0} ", Math.Floor(cursorPosition.X), Math.Floor(cursorPosition.Y));

                        // Don't track the pixel value if we determined earlier that
                        // we didn't want to.
                        if (_trackPixel)
                        {
                            try
                            {
                                if (_keepAlive && DrawImageEnable)
                                {
                                    CursorPosition = cursorPosition;
                                    _cameraThread.CursorPosition = cursorPosition;
                                    pixelValueString = ConvertedImagePixelValue;
                                }
                                else if (m_displayArea.Source != _logo)
                                {
                                    if (_snapOperationWorker != null && _snapOperationWorker.IsBusy)
                                    {
                                        //DO nothing so we don't crash on snap using a disposed imaged
                                        pixelValueString = $"(N/A)";
                                    }
                                    else
                                    {
                                        var currentColorProcessing = ManagedImage.GetDefaultColorProcessing();
                                        if (currentColorProcessing == ColorProcessingAlgorithm.NO_COLOR_PROCESSING)
                                        {
                                            //update the Raw values
                                            if (_currentRawImage != null && !_currentRawImage.IsIncomplete)
                                            {
                                                // Up to four raw bytes are combined by BitConverter
                                                // in the machine's byte order. On a little-endian
                                                // machine, a Mono16 pixel with bytes 0x34 and 0x12
                                                // shows as 4660.
                                                var bytesPerPixel = _currentRawImage.BitsPerPixel / 8;
                                                int index = (int)Math.Floor(cursorPosition.Y) * (int)_currentRawImage.Stride + (int)Math.Floor(cursorPosition.X) * (int)bytesPerPixel;
                                                var valueBuffer = new byte[4];
                                                for (int i = 0; i < (long)bytesPerPixel; i++)
                                                {
                                                    valueBuffer[i] = _currentRawImage.NativeData[index + i];
                                                }
                                                int pixelValue = BitConverter.ToInt32(valueBuffer, 0);
                                                pixelValueString = $"({_currentRawImage.PixelFormatName}: {pixelValue})";
                                            }
                                            else
                                            {
                                                pixelValueString = $"(N/A)";
                                            }
                                        }
                                        else
                                        {
                                            //update the converted values
                                            if (_currentConvertedImage != null && !_currentConvertedImage.IsIncomplete)
                                            {
                                                int index = (int)Math.Floor(cursorPosition.Y) * (int)_currentConvertedImage.Stride + (int)Math.Floor(cursorPosition.X) * (int)(_currentConvertedImage.BitsPerPixel / 8);
                                                // As Mouse.GetPosition(m_displayArea) can be out-of-bound of the image, index could be out-of-bound of the buffer. Need to clamp it to the buffer.
                                                if (index >= (long)_currentConvertedImage.DataSize)
                                                {
                                                    index = (int)_currentConvertedImage.DataSize - 2; // to ensure that index+2 is still within bounds
                                                }

                                                byte red = _currentConvertedImage.NativeData[index + 2];
                                                byte green = _currentConvertedImage.NativeData[index + 1];
                                                byte blue = _currentConvertedImage.NativeData[index];
                                                pixelValueString = $"(RGB: {red,2:000},{green,2:000},{blue,2:000})";
                                            }
                                            else
                                            {
                                                pixelValueString = $"(N/A)";
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    pixelValueString = $"(N/A)";
                                }
                            }
                            catch (Exception e)
                            {
                                log.Warn($"Problem fetching pixel value info.", e);
                                pixelValueString = $"(N/A)";
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                _informationTracker.UpdateCursorPositions(cursorPositionString, pixelValueString);
            }
            catch (Exception e)
            {
                log.Warn($"{_serialNumber}Problem updating cursor position.", e);
            }

            try
            {
                cursorPositionString = string.Empty;
                // The percent format multiplies by 100; for example, a zoom of 0.25 shows as 25%.
                cursorPositionString = $"{ZoomLevel:0%}";
                _informationTracker.UpdateZoomLevel(cursorPositionString);
            }
            catch (Exception e)
            {
                log.Warn($"{_serialNumber}Problem updating zoom level.", e);
            }

            try
            {
                // Display size is the viewbox's layout size times the zoom; for example, a 1224 by
                // 1024 viewbox at 0.5 gives (612,512).
                cursorPositionString = $"({viewbox.ActualWidth * ZoomLevel:0},{viewbox.ActualHeight * ZoomLevel:0})";
                _informationTracker.UpdateDisplaySize(cursorPositionString);
            }
            catch (Exception e)
            {
                log.Warn($"{_serialNumber}Problem updating display size.", e);
            }
        }

        /// <summary>
        /// Redraws the inference overlay from the frame's chunk data, always clearing existing
        /// boxes first. With drawing and labels enabled, detection results become one labeled box
        /// per rectangle box at or above the confidence threshold. Classification results update
        /// the single label with the class name, looked up in _inferenceLabelMap when present, and
        /// the confidence.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void UpdateInferenceInfo(ManagedChunkData chunkData)
        {
            this.ClearInferenceBoundingBoxes();

            if (DrawImageEnable && chunkData != null)
            {
                if (ShowInferenceLabel)
                {
                    if (this._isInferenceDetection)
                    {
                        var infoBoundingBoxes = chunkData.InferenceBoundingBoxResult;
                        var boxCount = infoBoundingBoxes.BoxCount;
                        for (short iboxes = 0; iboxes < boxCount; iboxes++)
                        {
                            var infoBoundingBox = infoBoundingBoxes[iboxes];
                            if (infoBoundingBox.BoxType == InferenceBoundingBoxType.Rectangle)
                            {
                                //Get attributes
                                var classId = infoBoundingBox.ClassId;
                                var confidence = infoBoundingBox.Confidence;
                                var x1 = infoBoundingBox.RectangleTopLeftX;
                                var y1 = infoBoundingBox.RectangleTopLeftY;
                                var x2 = infoBoundingBox.RectangleBottomRightX;
                                var y2 = infoBoundingBox.RectangleBottomRightY;

                                // Confidence is a fraction; for example, 0.934 passes a threshold
                                // of 90 and prints as "  93.4%".
                                if (confidence * 100 >= _inferenceLabelMinConfidence)
                                {                                    
                                    //get class label and confidence
                                    string labelValue;
                                    string boxDisplayString = "Class: ";
                                    if (_inferenceLabelMap.TryGetValue(classId, out labelValue))
                                        boxDisplayString += labelValue;
                                    else
                                        boxDisplayString += classId.ToString();
                                    boxDisplayString += confidence.ToString("  #0.##%");

                                    //Draw Inference Label and Bounding Box
                                    this.AddInferenceRectangleBoundingBox(boxDisplayString, new Point(x1, y1), new Point(x2, y2));
                                }
                            }
                            else
                            {
                                //Report box type is not supported
                                log.Warn($"Bounding box type {infoBoundingBox.BoxType} is not supported.");
                            }
                        }
                    }
                    else
                    {
                        //Update and Display Inference Classification Results

                       var tempInferenceString = "Class: ";
                        //If we are below the threshold, show the value as "N/A"
                        if (chunkData.InferenceConfidence * 100 >= this._inferenceLabelMinConfidence)
                        {
                            string labelValue;
                            if (_inferenceLabelMap.TryGetValue(chunkData.InferenceResult, out labelValue))
                                tempInferenceString += labelValue;
                            else
                                tempInferenceString += chunkData.InferenceResult;
                        }

                        // The confidence is appended in every case; below the threshold only the
                        // class name is left out.
                        tempInferenceString += "\nConfidence: ";
                        tempInferenceString += chunkData.InferenceConfidence.ToString("#0.##%");

                        SetInferenceLabel(this.ShowInferenceLabel && !_isInferenceDetection, tempInferenceString);
                    }
                }
            }
        }

        /// <summary>
        ///     Check whether or not the capture thread is ready to accept another image
        /// </summary>
        private bool IsReady()
        {
            if (_drawingWorker != null)
                return (!_drawingWorker.IsBusy);
            return (false);
        }

        ///<summary>
        /// pre create small cross hair visual elements ready
        ///</summary>
        private void PreCreateCrossHair()
        {
            //create a visual element to act as a target
            _horizontal = new Line();
            // Both lines share the crosshair brush and thickness. They are added to imagegrid
            // before the constructor records its child count, so ClearInferenceBoundingBoxes never
            // removes them.
            _vertical = new Line();
            _horizontal.Stroke = _crosshairColor;
            _horizontal.StrokeThickness = _crosshairStrokeThickness;
            _horizontal.Fill = _crosshairColor;
            _vertical.Stroke = _crosshairColor;
            _vertical.StrokeThickness = _crosshairStrokeThickness;
            _vertical.Fill = _crosshairColor;

            //add it to the visual stack of elements
            imagegrid.Children.Add(_vertical);
            imagegrid.Children.Add(_horizontal);

            //set it invisible
            _vertical.Visibility = Visibility.Hidden;
            _horizontal.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Pre-create inference label to be displayed
        /// For cameras that supports inference only
        /// </summary>
        private void PreCreateInferenceLabel()
        {
            // The label starts hidden with placeholder text; SetInferenceLabel shows it and
            // replaces the text.
            _inferenceTextLabel = new TextBlock();
            _inferenceTextLabel.Text = "N/A";
            _inferenceTextLabel.FontSize = _inferenceLabelFontSize;
            _inferenceTextLabel.FontFamily = _inferenceLabelFontFamily;
            _inferenceTextLabel.Foreground = _inferenceLabelFontColor;
            _inferenceTextLabel.Visibility = Visibility.Hidden;
            _inferenceTextLabel.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
            _inferenceTextLabel.IsHitTestVisible = false;
        }

        /// <summary>
        /// Converts the logo resource to a WPF BitmapSource through a GDI bitmap handle.
        /// </summary>
        private void LoadLogo()
        {
            var image = Properties.Resources.logo;
            var ip = image.GetHbitmap();
            try
            {
                _logo = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ip, IntPtr.Zero, Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Features that need a real image check this, since the logo stands for having no camera
        /// image.
        /// </summary>
        internal bool NotShowingLogo()
        {
            return m_displayArea.Source != _logo;
        }

        /// <summary>
        /// Refreshes the cursor information on every move. While dragging, the content scrolls by
        /// the opposite of the mouse delta so it follows the cursor; for example, moving 30 pixels
        /// right lowers the horizontal offset by 30.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            OnUpdateImageInformation(false);

            if (_lastDragPoint.HasValue)
            {
                Point posNow = e.GetPosition(scrollviewer);
                double dX = posNow.X - _lastDragPoint.Value.X;
                double dY = posNow.Y - _lastDragPoint.Value.Y;
                _lastDragPoint = posNow;

                scrollviewer.ScrollToHorizontalOffset(scrollviewer.HorizontalOffset - dX);
                scrollviewer.ScrollToVerticalOffset(scrollviewer.VerticalOffset - dY);
                if (_drawCrosshair)
                {
                    MoveCrossHair();
                }
            }
        }

        /// <summary>
        /// A drag starts only inside the viewport, so clicks on the scroll bars behave normally.
        /// Capturing the mouse keeps move and release events arriving even when the cursor leaves
        /// the control.
        /// </summary>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point posNow = e.GetPosition(scrollviewer);
            if ((posNow.X <= scrollviewer.ViewportWidth) && (posNow.Y < scrollviewer.ViewportHeight))
            {
                scrollviewer.Cursor = Cursors.SizeAll;
                _lastDragPoint = posNow;
                Mouse.Capture(scrollviewer);
            }
        }

        /// <summary>
        /// Every zoom change goes through this setter, so CompressDisplay, and through it the
        /// smoothing mode, follows whether the image is shown below 100%.
        /// </summary>
        private double ZoomLevel
        {
            get { return _zoomLevel; }
            set
            {
                _zoomLevel = value;
                this.CompressDisplay = _zoomLevel < 1.0;
            }
        }

        /// <summary>
        /// Resets the zoom to 100% unless stretch-to-fit is on or the logo is shown, and records
        /// the viewport center for the scroll correction.
        /// </summary>
        private void ZoomTo100()
        {
            try
            {
                if (_stretchToFitEnabled)
                {
                    return;
                }
                if (m_displayArea.Source == _logo)
                {
                    return;
                }

                ZoomLevel = 1.0;
                this.scaleTransform.ScaleX = 1.0f;
                this.scaleTransform.ScaleY = 1.0f;
                Point currentCenterOfViewport = new Point(scrollviewer.ViewportWidth / 2,
                    scrollviewer.ViewportHeight / 2);
                _lastCenterPositionOnTarget = scrollviewer.TranslatePoint(currentCenterOfViewport, imagegrid);
                if (_drawCrosshair)
                {
                    MoveCrossHair();
                }
            }
            catch (Exception zoom100Ex)
            {
                log.Warn($"{_serialNumber}Problem zooming to 100%.", zoom100Ex);
            }
        }

        /// <summary>
        /// Moves the zoom one step within the band of _zoomRange that contains it, and does nothing
        /// at the 6.25% and 6400% ends. The loop finds the highest range index at or below the zoom
        /// and the lowest index at or above it. Inside a band the step is that band's rate; on a
        /// band boundary, zooming in uses the upper band's rate and zooming out the lower band's.
        /// Example: from 1.0 zooming in gives 1.125; from 2.0 zooming in gives 4.0 and zooming out
        /// gives 1.875; from 0.5 zooming out gives 0.4375.
        /// </summary>
        private void CalculateZoom(bool zoomIn)
        {
            if ((ZoomLevel <= _zoomRange[0]) && !zoomIn)
            {
                return;
            }
            if ((ZoomLevel >= _zoomRange[ZoomRangeEnd]) && zoomIn)
            {
                return;
            }
            for (int i = 0; i < _zoomRange.Length; i++)
            {
                if (ZoomLevel >= _zoomRange[i])
                {
                    _lowerZoomIndex = i;
                }
                if (ZoomLevel <= _zoomRange[ZoomRangeEnd - i])
                {
                    _upperZoomIndex = ZoomRangeEnd - i;
                }
            }
            double diff;
            if (_upperZoomIndex != _lowerZoomIndex)
            {
                diff = zoomIn ? _zoomRate[_lowerZoomIndex] : -_zoomRate[_lowerZoomIndex];
            }
            else
            {
                diff = zoomIn ? _zoomRate[_lowerZoomIndex] : -_zoomRate[_lowerZoomIndex - 1];
            }
            ZoomLevel += diff;
            // The transform is moved by the same step, so it stays equal to ZoomLevel as long as
            // both were equal before.
            scaleTransform.ScaleX += diff;
            scaleTransform.ScaleY += diff;
        }

        /// <summary>
        /// These zoom steps are ignored while stretch-to-fit is on or the logo is shown. The new
        /// viewport center becomes the anchor that OnScrollViewerScrollChanged keeps in place.
        /// </summary>
        public void ZoomIn()
        {
            try
            {
                if (_stretchToFitEnabled)
                {
                    return;
                }
                if (m_displayArea.Source == _logo)
                {
                    return;
                }
                CalculateZoom(true);
                Point currentCenterOfViewport = new Point(scrollviewer.ViewportWidth / 2,
                    scrollviewer.ViewportHeight / 2);
                _lastCenterPositionOnTarget = scrollviewer.TranslatePoint(currentCenterOfViewport, imagegrid);
                if (_drawCrosshair)
                {
                    MoveCrossHair();
                }
            }
            catch (Exception zoomInEx)
            {
                log.Warn($"{_serialNumber}Problem zooming in.", zoomInEx);
            }
        }

        /// <summary>
        /// Mirror of ZoomIn with the step direction reversed.
        /// </summary>
        public void ZoomOut()
        {
            try
            {
                if (_stretchToFitEnabled)
                {
                    return;
                }
                if (m_displayArea.Source == _logo)
                {
                    return;
                }
                CalculateZoom(false);
                Point currentCenterOfViewport = new Point(scrollviewer.ViewportWidth / 2,
                    scrollviewer.ViewportHeight / 2);
                _lastCenterPositionOnTarget = scrollviewer.TranslatePoint(currentCenterOfViewport, imagegrid);
                if (_drawCrosshair)
                {
                    MoveCrossHair();
                }
            }
            catch (Exception zoomOutEx)
            {
                log.Warn($"{_serialNumber}Problem zooming out.", zoomOutEx);
            }
        }

        /// <summary>
        /// Ignored while the logo is shown. The loupe rectangle's visibility only changes on the
        /// next mouse enter over the viewbox.
        /// </summary>
        public void ToggleLoupeTool()
        {
            try
            {
                if (m_displayArea.Source == _logo)
                {
                    return;
                }
                this._enableLoupeTool = !this._enableLoupeTool;
            }
            catch (Exception loupeEx)
            {
                log.Warn($"{_serialNumber}Problem {(!_enableLoupeTool ? "enabling" : "disabling")} loupe tool", loupeEx);
            }
        }

        /// <summary>
        /// Event handler for key press event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // The plus and minus keys on both the numeric keypad and the main keyboard zoom.
            if (e.Key == Key.Add || e.Key == Key.OemPlus)
            {
                ZoomIn();
            }
            else if (e.Key == Key.Subtract || e.Key == Key.OemMinus)
            {
                ZoomOut();
            }
        }

        /// <summary>
        /// Wheel zoom is ignored over the logo. When stretch-to-fit is on, the direction is stored
        /// and the stretch item is unchecked before zooming, so the zoom starts from the fitted
        /// scale. The mouse position on the image becomes the anchor that
        /// OnScrollViewerScrollChanged keeps under the cursor.
        /// </summary>
        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!NotShowingLogo())
            {
                e.Handled = true;
                return;
            }
            bool zoomIn = (e.Delta > 0);
            if (_stretchToFitEnabled)
            {
                SetZoomStretchToFit(zoomIn);
                m_dp_contextmenu_stretch.IsChecked = false;
            }
            _lastMousePositionOnTarget = Mouse.GetPosition(imagegrid);
            CalculateZoom(zoomIn);
            Point currentCenterOfViewport = new Point(scrollviewer.ViewportWidth / 2,
                scrollviewer.ViewportHeight / 2);
            _lastCenterPositionOnTarget = scrollviewer.TranslatePoint(currentCenterOfViewport, imagegrid);
            if (_drawCrosshair)
            {
                MoveCrossHair();
            }
            e.Handled = true;
        }

        /// <summary>
        /// Ends panning and restores the cursor: hidden while the loupe is active over the image,
        /// otherwise the arrow.
        /// </summary>
        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_inViewbox && _enableLoupeTool)
            {
                scrollviewer.Cursor = Cursors.None;
            }
            else
            {
                scrollviewer.Cursor = Cursors.Arrow;
            }
            scrollviewer.ReleaseMouseCapture();
            _lastDragPoint = null;
        }

        /// <summary>
        /// Keeps a chosen image point fixed on screen after a zoom changes the scroll extent. The
        /// point under the mouse is used once after a wheel zoom; otherwise the recorded viewport
        /// center is used. The drift in image units is converted to screen units with the extent
        /// divided by the imagegrid size. Example: at 100% with offset 0 and the mouse over image x
        /// 200, doubling the zoom puts image x 100 under the mouse. The drift of -100 times 2 moves
        /// the offset to 200, which brings x 200 back under the mouse.
        /// </summary>
        private void OnScrollViewerScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if ((e.ExtentHeightChange != 0) || (e.ExtentWidthChange != 0))
            {
                Point? targetBefore = null;
                Point? targetNow = null;

                if (!_lastMousePositionOnTarget.HasValue)
                {
                    if (_lastCenterPositionOnTarget.HasValue)
                    {
                        Point centerOfViewport = new Point(scrollviewer.ViewportWidth / 2, scrollviewer.ViewportHeight / 2);
                        Point centerOfTargetNow = scrollviewer.TranslatePoint(centerOfViewport, imagegrid);

                        targetBefore = _lastCenterPositionOnTarget;
                        targetNow = centerOfTargetNow;
                    }
                }
                else
                {
                    targetBefore = _lastMousePositionOnTarget;
                    targetNow = Mouse.GetPosition(imagegrid);

                    _lastMousePositionOnTarget = null;
                }

                if (targetBefore.HasValue)
                {
                    double dXInTargetPixels = targetNow.Value.X - targetBefore.Value.X;
                    double dYInTargetPixels = targetNow.Value.Y - targetBefore.Value.Y;

                    double multiplicatorX = e.ExtentWidth / imagegrid.ActualWidth;
                    double multiplicatorY = e.ExtentHeight / imagegrid.ActualHeight;

                    double newOffsetX = scrollviewer.HorizontalOffset -
                                        dXInTargetPixels * multiplicatorX;
                    double newOffsetY = scrollviewer.VerticalOffset -
                                        dYInTargetPixels * multiplicatorY;

                    // NaN appears when imagegrid has no size yet, because 0 divided by 0 is NaN.
                    if (double.IsNaN(newOffsetX) || double.IsNaN(newOffsetY))
                    {
                        return;
                    }

                    scrollviewer.ScrollToHorizontalOffset(newOffsetX);
                    scrollviewer.ScrollToVerticalOffset(newOffsetY);
                }
            }
        }

        /// <summary>
        /// Uses the smaller factor so the whole image fits. For example, a 1000 by 500 viewport
        /// with a 2000 by 2000 viewbox gives 0.5 and 0.25, so 0.25 is used. Infinite factors, which
        /// come from a viewbox of zero size, are ignored.
        /// </summary>
        private void ApplyScaleFactor(double scaleX, double scaleY)
        {
            try
            {
                if (double.IsInfinity(scaleX) || double.IsInfinity(scaleY))
                {
                    return;
                }
                double zoomLevel = (scaleX < scaleY) ? scaleX : scaleY;
                ZoomLevel = zoomLevel;
                scaleTransform.ScaleX = zoomLevel;
                scaleTransform.ScaleY = zoomLevel;

                Point currentCenterOfViewport = new Point(scrollviewer.ViewportWidth / 2,
                    scrollviewer.ViewportHeight / 2);
                _lastCenterPositionOnTarget = scrollviewer.TranslatePoint(currentCenterOfViewport, imagegrid);
                if (_drawCrosshair)
                {
                    MoveCrossHair();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fits against an explicit size, used with the new size passed by a SizeChanged event.
        /// </summary>
        private void StretchToFit(Size newSize)
        {
            try
            {
                double scaleX = newSize.Width / viewbox.ActualWidth;
                double scaleY = newSize.Height / viewbox.ActualHeight;
                ApplyScaleFactor(scaleX, scaleY);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fits against the scroll viewer's current viewport size.
        /// </summary>
        private void StretchToFit()
        {
            try
            {
                double scaleX = scrollviewer.ViewportWidth / viewbox.ActualWidth;
                double scaleY = scrollviewer.ViewportHeight / viewbox.ActualHeight;
                ApplyScaleFactor(scaleX, scaleY);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// On resize, the logo is always refitted, a camera image only when stretch-to-fit is on,
        /// and the crosshair is repositioned for the new size.
        /// </summary>
        private void scrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_stretchToFitEnabled)
            {
                StretchToFit(e.NewSize);
            }

            try
            {
                if (m_displayArea.Source == _logo)
                {
                    StretchToFit(e.NewSize);
                }
            }
            catch (Exception ex)
            {
                log.Error($"{_serialNumber}There was a problem auto fitting background image.", ex);
            }

            if (_drawCrosshair)
            {
                MoveCrossHair();
            }
        }

        /// <summary>
        /// The max test runs first and the min test can override it, so when min exceeds max the
        /// result is min. For example, Clamp(850, 0, 799) is 799.
        /// </summary>
        private static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
        {
            T result = value;
            if (value.CompareTo(max) > 0)
            {
                result = max;
            }

            if (value.CompareTo(min) < 0)
            {
                result = min;
            }
            return result;
        }

        /// <summary>
        /// Places both lines in viewbox coordinates around the center plus the offsets, clamped to
        /// the displayed area. The length is a percentage of the width and height with a minimum of
        /// 10 units. Example: an 800 by 600 viewbox with length 50 and no offset gives a horizontal
        /// line from 200 to 600 at y 300, and a vertical line from 150 to 450 at x 400.
        /// </summary>
        private void MoveCrossHair()
        {
            var imgBoundsx0 = 0;
            var imgBoundsy0 = 0;
            double imgBoundsx1 = viewbox.ActualWidth - 1;
            double imgBoundsy1 = viewbox.ActualHeight - 1;
            double px = viewbox.ActualWidth / 2;
            double py = viewbox.ActualHeight / 2;

            double lineLength = Math.Max(viewbox.ActualWidth * _crosshairLineLength / 100, 10);
            double heightLength = Math.Max(viewbox.ActualHeight * _crosshairLineLength / 100, 10);

            // At 100 the lines span the full area, and the offsets only move the crossing point.
            if (_crosshairLineLength == 100)
            {

                _horizontal.X1 = imgBoundsx0;
                _horizontal.X2 = imgBoundsx1;
                _vertical.Y1 = imgBoundsy0;
                _vertical.Y2 = imgBoundsy1;
            }
            else
            {
                _horizontal.X1 = Clamp(px - lineLength / 2 + _crosshairOffsetX, imgBoundsx0, imgBoundsx1);

                _horizontal.X2 = Clamp(px + lineLength / 2 + _crosshairOffsetX, imgBoundsx0, imgBoundsx1);

                _vertical.Y1 = Clamp(py - heightLength / 2 + _crosshairOffsetY, imgBoundsy0, imgBoundsy1);

                _vertical.Y2 = Clamp(py + heightLength / 2 + _crosshairOffsetY, imgBoundsy0, imgBoundsy1);
            }

            _horizontal.Y1 = Clamp(py + _crosshairOffsetY, imgBoundsy0, imgBoundsy1);
            _horizontal.Y2 = Clamp(py + _crosshairOffsetY, imgBoundsy0, imgBoundsy1);
            _vertical.X1 = Clamp(px + _crosshairOffsetX, imgBoundsx0, imgBoundsx1);
            _vertical.X2 = Clamp(px + _crosshairOffsetX, imgBoundsx0, imgBoundsx1);

            _horizontal.StrokeThickness = _crosshairStrokeThickness;
            _vertical.StrokeThickness = _crosshairStrokeThickness;
        }

        private void viewbox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_drawCrosshair)
            {
                MoveCrossHair();
            }
        }

        /// <summary>
        /// The drag cursor is kept while the left button is held, since panning continues under
        /// mouse capture.
        /// </summary>
        private void viewbox_MouseLeave(object sender, MouseEventArgs e)
        {
            LoupeRectangle.Visibility = Visibility.Hidden;
            var cursorLeftMouseButtonPressed = e.LeftButton == MouseButtonState.Pressed;
            if (!cursorLeftMouseButtonPressed)
                scrollviewer.Cursor = Cursors.Arrow;
            _inViewbox = false;
        }

        /// <summary>
        /// The system cursor is hidden over the image while the loupe is on, so only the loupe
        /// follows the mouse.
        /// </summary>
        private void viewbox_MouseEnter(object sender, MouseEventArgs e)
        {
            LoupeRectangle.Visibility = _enableLoupeTool ? Visibility.Visible : Visibility.Hidden;
            if (_enableLoupeTool)
                scrollviewer.Cursor = Cursors.None;
            _inViewbox = true;
        }

        /// <summary>
        /// Centers the loupe rectangle on the cursor and points its brush at a square region around
        /// the same point, whose side is LoupeRectangle.ActualWidth times _loupeAspectRatio.
        /// </summary>
        private void viewbox_MouseMove(object sender, MouseEventArgs e)
        {
            if (_enableLoupeTool)
            {
                var absolutePosition = e.GetPosition(viewbox);

                var zoomViewSizeX = LoupeRectangle.ActualWidth * _loupeAspectRatio;
                var zoomViewSizeY = zoomViewSizeX;
                var zoomViewCenterRelativeToDisplayAreaSide = zoomViewSizeX / 2;

                var region = new System.Windows.Rect(absolutePosition.X - zoomViewCenterRelativeToDisplayAreaSide, absolutePosition.Y - zoomViewCenterRelativeToDisplayAreaSide,
                    zoomViewSizeX, zoomViewSizeY);

                LoupeBrush.Viewbox = region;

                LoupeRectangle.SetValue(Canvas.LeftProperty,
                    absolutePosition.X - (LoupeRectangle.ActualWidth / 2));
                LoupeRectangle.SetValue(Canvas.TopProperty,
                    absolutePosition.Y - (LoupeRectangle.ActualHeight / 2));
            }
        }

        /// <summary>
        /// Builds the recorder window once and needs _devInfo from SetCamera for its title. Its
        /// Closing event is cancelled and turned into Hide, so the recorder state survives. The
        /// dispatcher shutdown hook removes that handler, so the window can close with the
        /// application.
        /// </summary>
        private void CreateRecorderWindow()
        {
            _recordingWindow = new System.Windows.Window();
            _recorderControl = new RecorderControl();
            _recordingWindow.Content = _recorderControl;
            _recorderControl.CameraObject = _camera;
            _recordingWindow.Title = $"Recording Window - {_devInfo.DeviceModelName} ({_devInfo.DeviceID})";
            _recordingWindow.SizeToContent = SizeToContent.Height;
            _recordingWindow.ResizeMode = ResizeMode.CanMinimize;
            _recordingWindow.Width = 450;
            _recordingWindow.Closing += RecorderWindow_Closing;
            _recordingWindow.Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;
        }

        /// <summary>
        /// Hosts the Windows Forms histogram control inside WPF through WindowsFormsHost. Closing
        /// behaves as it does for the recorder window.
        /// </summary>
        private void CreateHistogramWindow()
        {
            _histogramWindow = new System.Windows.Window();
            _histogramControl = new SpinnakerNET.GUI.WinFormControls.HistogramControlInternal();
            _histogramControl.Margin = new WF.Padding(3);

            System.Windows.Forms.Integration.WindowsFormsHost host = new System.Windows.Forms.Integration.WindowsFormsHost();
            host.Child = _histogramControl;
            host.Padding = new System.Windows.Thickness(30);

            _histogramWindow.Content = host;
            _histogramWindow.Width = 740;
            _histogramWindow.Height = 600;
            _histogramWindow.Title = $"Histogram - {_devInfo.DeviceDisplayName} {_devInfo.DeviceID}";
            _histogramWindow.ResizeMode = ResizeMode.CanMinimize;
            _histogramWindow.Closing += HistogramWindow_Closing;
            _histogramWindow.Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;
        }

        /// <summary>
        /// Removes the hide-on-close handlers, so the windows really close during application
        /// shutdown. Errors, for example when one of the windows was never created, are logged at
        /// debug level.
        /// </summary>
        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            try
            {
                _histogramControl.Cleanup();
                _histogramWindow.Closing -= HistogramWindow_Closing;
                _recordingWindow.Closing -= RecorderWindow_Closing;

                if (_fpsControl != null)
                {
                    _fpsControl.Closing -= fpsControl_Closing;
                }
            }
            catch (Exception ex)
            {
                log.Debug($"{_serialNumber} {ex.Message} {(ex.InnerException != null ? ex.InnerException.Message : "")}");
            }
        }

        private void HideHistogram()
        {
            if (_histogramWindow == null) return;
            try
            {
                _histogramWindow.Hide();
            }
            catch (Exception ex)
            {
                log.Debug($"{_serialNumber} {ex.Message} {(ex.InnerException != null ? ex.InnerException.Message : "")}");
            }
        }

        private void HideRecorder()
        {
            if (_recordingWindow == null) return;
            try
            {
                _recordingWindow.Hide();
            }
            catch (Exception ex)
            {
                log.Debug($"{_serialNumber} {ex.Message} {(ex.InnerException != null ? ex.InnerException.Message : "")}");
            }
        }

        private void HistogramWindow_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            _histogramWindow.Hide();
        }

        private void RecorderWindow_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            _recordingWindow.Hide();
        }

        /// <summary>
        /// Reacts to a pixel format change by name; a repeated value returns early. Bayer names set
        /// BayerFormat, the heatmap is switched off and the polarization mode is reset to quad. A
        /// name containing Polarized enables the polarization menu: without Bayer full support is
        /// chosen, with Bayer the mono-format support is chosen; any other name makes polarization
        /// unavailable. Color processing stays enabled only without full polarization and for names
        /// without Mono, so a Bayer name enables it and Mono8 disables it.
        /// </summary>
        internal void PixelFormatUpdate(IEnum pixelFormat)
        {
            if ((pixelFormat == null) || !pixelFormat.IsReadable)
            {
                return;
            }

            var pixelFormatValue = pixelFormat.Value.String;

            if (_pixelFormat == pixelFormatValue)
            {
                return;
            }

            _pixelFormat = pixelFormatValue;
            this.BayerFormat = _pixelFormat.Contains("Bayer");
            this.EnableHeatmap = false;

            //uncheck menu items related to polarization mode
            //do this even when the polarization menu item is set to disabled state
            //because we want to return the mode back to a safe state when other pixel formats operate.
            uncheckAllPolarizationMethods();
            m_dp_contextmenu_polar_quad.IsChecked = true;
            SetPolarMethodAndContextControl(PolarizationMethod.POLAR_QUAD);

            m_dp_contextmenu_polarization.IsEnabled = _pixelFormat.Contains("Polarized");
            bool fullPolarizationIsAvailable = m_dp_contextmenu_polarization.IsEnabled && !_pixelFormat.Contains("Bayer");

            // if we have a special format polar camera using a 16 bit color format and with even and odd blocks.
            // the ones sitting as Mono will have a 2nd block sitting as Mono as well while the BayerRG1.6 format will
            // actually have a 2nd block of BayerRG3 or 4 values
            PolarHandle.PolarizationSupport = fullPolarizationIsAvailable
                ? PolarizationSupport.POLARSUPPORT_YES
                : m_dp_contextmenu_polarization.IsEnabled ? PolarizationSupport.POLARSUPPORT_MONO_FORMAT : PolarizationSupport.POLARSUPPORT_NOT_AVAILABLE;

            m_dp_contextmenu_color_processing.IsEnabled = !fullPolarizationIsAvailable && !_pixelFormat.Contains("Mono");
        }

        /// <summary>
        /// Subscribes to the PixelFormat node so later changes reach PixelFormatUpdate, and applies
        /// the current value at once.
        /// </summary>
        internal void RegisterPixelFormatCallback()
        {
            if ((_camera != null) && (_nodeMap == null))
            {
                _nodeMap = _camera.GetNodeMap();
                IEnum pixelFormat = _nodeMap.GetNode<IEnum>("PixelFormat");
                pixelFormat.Updated += OnPixelFormatNodeUpdate;
                PixelFormatUpdate(pixelFormat);
            }
        }

        internal void UnRegisterPixelFormatCallback()
        {
            if ((_camera != null) && (_nodeMap != null))
            {
                IEnum pixelFormat = _nodeMap.GetNode<IEnum>("PixelFormat");
                if (pixelFormat == null)
                {
                    return;
                }
                pixelFormat.Updated -= OnPixelFormatNodeUpdate;
            }
        }

        private void OnPixelFormatNodeUpdate(INode node)
        {
            IEnum pixelFormat = (IEnum)node;
            PixelFormatUpdate(pixelFormat);
        }

        private void OpenContextMenu()
        {
            if (rootGrid.ContextMenu != null)
            {
                rootGrid.ContextMenu.PlacementTarget = rootGrid;
                rootGrid.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// The raw and displayed save modes act as a pair with exactly one checked, and the choice
        /// is persisted immediately.
        /// </summary>
        private void m_dp_contextmenu_save_raw_OnClick(object sender, RoutedEventArgs e)
        {
            m_dp_contextmenu_save_raw.IsChecked = true;
            m_dp_contextmenu_save_display.IsChecked = false;
            _saveImageAsDisplayed = false;
            this.SaveSettings();
        }

        private void m_dp_contextmenu_save_display_OnClick(object sender, RoutedEventArgs e)
        {
            m_dp_contextmenu_save_raw.IsChecked = false;
            m_dp_contextmenu_save_display.IsChecked = true;
            _saveImageAsDisplayed = true;
            this.SaveSettings();
        }

        private void m_dp_contextmenu_save_Click(object sender, RoutedEventArgs e)
        {
            if (_camera != null && NotShowingLogo())
            {
                SaveImageFile(_saveImageAsDisplayed);
            }
        }

        /// <summary>
        /// Clearing _zoomStretchToFit makes a later uncheck restore the zoom saved when stretching
        /// began, unless a wheel zoom sets the flag again.
        /// </summary>
        private void m_dp_contextmenu_stretch_Checked(object sender, RoutedEventArgs e)
        {
            if (_camera != null && NotShowingLogo())
            {
                _zoomStretchToFit = false;
                SetStretchToFit(m_dp_contextmenu_stretch.IsChecked);
            }
        }

        private void m_dp_contextmenu_stretch_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_camera != null && NotShowingLogo())
            {
                SetStretchToFit(m_dp_contextmenu_stretch.IsChecked);
            }
        }

        private void m_dp_contextmenu_draw_Checked(object sender, RoutedEventArgs e)
        {
            if (_camera != null)
            {
                EnableDrawImage(m_dp_contextmenu_draw.IsChecked);
            }
        }

        private void m_dp_contextmenu_draw_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_camera != null)
            {
                EnableDrawImage(m_dp_contextmenu_draw.IsChecked);
            }
        }

        private void m_dp_contextmenu_crosshair_Checked(object sender, RoutedEventArgs e)
        {
            if (_camera != null && NotShowingLogo())
            {
                SetDrawCrosshair(m_dp_contextmenu_crosshair.IsChecked);
            }
        }

        private void m_dp_contextmenu_crosshair_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_camera != null && NotShowingLogo())
            {
                SetDrawCrosshair(m_dp_contextmenu_crosshair.IsChecked);
            }
        }

        /// <summary>
        /// Makes checkable sibling items behave like radio buttons: every checkable item in the
        /// same menu or submenu, except the clicked one, is unchecked.
        /// </summary>
        private void m_sb_contextmenu_uncheck_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem)
            {
                IEnumerable<MenuItem> menuItems = null;

                MenuItem menuItem = sender as MenuItem; //the one that was clicked
                if (menuItem.Parent is ContextMenu) menuItems = ((ContextMenu)menuItem.Parent).Items.OfType<MenuItem>();
                if (menuItem.Parent is MenuItem) menuItems = ((MenuItem)menuItem.Parent).Items.OfType<MenuItem>();

                if (menuItems != null)
                {
                    foreach (MenuItem mi in menuItems)
                    {
                        // Uncheck current MenuItem (except user's choice)
                        if (mi.IsCheckable && mi != menuItem) mi.IsChecked = false;
                    }
                }
            }

        }

        /// <summary>
        /// Each color processing handler checks only its own item, sets the default used by image
        /// conversions through the static ManagedImage call, updates NoColorProcessing and reports
        /// a settings change.
        /// </summary>
        private void m_dp_contextmenu_None_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_None.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.NO_COLOR_PROCESSING;
            ManagedImage.SetDefaultColorProcessing(_currentColorProcessingMethod);
            this.NoColorProcessing = true;
            OnSettingsChanged?.Invoke();
        }

        private void m_dp_contextmenu_NearFast_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_NearFast.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.NEAREST_NEIGHBOR_FAST;
            ManagedImage.SetDefaultColorProcessing(_currentColorProcessingMethod);
            this.NoColorProcessing = false;
            OnSettingsChanged?.Invoke();
        }

        private void m_dp_contextmenu_NearAvg_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_NearAvg.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.NEAREST_NEIGHBOR_AVG;
            ManagedImage.SetDefaultColorProcessing(_currentColorProcessingMethod);
            this.NoColorProcessing = false;
            OnSettingsChanged?.Invoke();
        }

        private void m_dp_contextmenu_Bilinear_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_Bilinear.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.NEAREST_BILINEAR_INTERPOLATION;
            ManagedImage.SetDefaultColorProcessing(_currentColorProcessingMethod);
            this.NoColorProcessing = false;
            OnSettingsChanged?.Invoke();
        }

        private void m_dp_contextmenu_EdgeSensing_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_EdgeSensing.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.NEAREST_EDGE_SENSING;
            ManagedImage.SetDefaultColorProcessing(_currentColorProcessingMethod);
            this.NoColorProcessing = false;
            OnSettingsChanged?.Invoke();
        }

        private void m_dp_contextmenu_HQLinear_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_HQLinear.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.NEAREST_HQ_LINEAR;
            ManagedImage.SetDefaultColorProcessing(_currentColorProcessingMethod);
            this.NoColorProcessing = false;
            OnSettingsChanged?.Invoke();
        }

        private void m_dp_contextmenu_IPP_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_IPP.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.IPP;
            ManagedImage.SetDefaultColorProcessing(_currentColorProcessingMethod);
            this.NoColorProcessing = false;
            OnSettingsChanged?.Invoke();
        }

        private void m_dp_contextmenu_Directional_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_Directional.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.DIRECTIONAL;
            ManagedImage.SetDefaultColorProcessing(_currentColorProcessingMethod);
            this.NoColorProcessing = false;
            OnSettingsChanged?.Invoke();
        }

        private void m_dp_contextmenu_Rigorous_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_Rigorous.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.DIRECTIONAL_RIGOROUS;
            ManagedImage.SetDefaultColorProcessing(_currentColorProcessingMethod);
            this.NoColorProcessing = false;
            OnSettingsChanged?.Invoke();
        }

        private void m_dp_contextmenu_WeightedDirectional_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_WeightedDirectional.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.NEAREST_WEIGHTED_DIRECTIONAL;
            ManagedImage.SetDefaultColorProcessing(_currentColorProcessingMethod);
            this.NoColorProcessing = false;
            OnSettingsChanged?.Invoke();
        }

        private void uncheckAllColorProcessingMethods()
        {
            m_dp_contextmenu_None.IsChecked = false;
            m_dp_contextmenu_NearFast.IsChecked = false;
            m_dp_contextmenu_NearAvg.IsChecked = false;
            m_dp_contextmenu_Bilinear.IsChecked = false;
            m_dp_contextmenu_EdgeSensing.IsChecked = false;
            m_dp_contextmenu_HQLinear.IsChecked = false;
            m_dp_contextmenu_IPP.IsChecked = false;
            m_dp_contextmenu_Directional.IsChecked = false;
            m_dp_contextmenu_Rigorous.IsChecked = false;
            m_dp_contextmenu_WeightedDirectional.IsChecked = false;
        }

        /// <summary>
        /// Updates the polarization method and both output scale factors together under
        /// _imageScalingMutex, so the convert worker never reads one factor from the old mode and
        /// one from the new. For example, Stokes turns a 1000 by 800 source into 1500 by 400, while
        /// DoLP, AoLP and glare reduction halve both sides. An open heatmap window is told the new
        /// method.
        /// </summary>
        private void SetPolarMethodAndContextControl(PolarizationMethod polarizationMethod)
        {
            PolarHandle.PolarizationMethod = polarizationMethod;

            _imageScalingMutex.WaitOne();
            switch (polarizationMethod)
            {
                case PolarizationMethod.POLAR_DOLP:
                case PolarizationMethod.POLAR_AOLP:
                case PolarizationMethod.POLAR_GLARE_REDUCTION:
                    _imageHeightScalingFactor = _imageWidthScalingFactor = 0.5f;
                    break;
                case PolarizationMethod.POLAR_STOKES:
                    _imageWidthScalingFactor = 1.5f;
                    _imageHeightScalingFactor = 0.5f;
                    break;
                default:
                    _imageHeightScalingFactor = _imageWidthScalingFactor = 1.0f;
                    break;
            }

            _imageScalingMutex.ReleaseMutex();

            if (_heatMapControl != null)
            {
                _heatMapControl.PolarMethod = PolarHandle.PolarizationMethod;
            }
            OnSettingsChanged?.Invoke();
        }

        private void m_dp_contextmenu_polar_quad_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllPolarizationMethods();
            m_dp_contextmenu_polar_quad.IsChecked = true;
            SetPolarMethodAndContextControl(PolarizationMethod.POLAR_QUAD);
        }
        private void m_dp_contextmenu_polar_glare_reduction_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllPolarizationMethods();
            m_dp_contextmenu_polar_glare_reduction.IsChecked = true;
            SetPolarMethodAndContextControl(PolarizationMethod.POLAR_GLARE_REDUCTION);
        }
        private void m_dp_contextmenu_polar_stokes_grayscale_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllPolarizationMethods();
            m_dp_contextmenu_polar_stokes_grayscale.IsChecked = true;
            SetPolarMethodAndContextControl(PolarizationMethod.POLAR_STOKES);
        }

        private void m_dp_contextmenu_polar_dolp_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllPolarizationMethods();
            m_dp_contextmenu_polar_dolp.IsChecked = true;
            SetPolarMethodAndContextControl(PolarizationMethod.POLAR_DOLP);
        }

        private void m_dp_contextmenu_polar_aolp_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllPolarizationMethods();
            m_dp_contextmenu_polar_aolp.IsChecked = true;
            SetPolarMethodAndContextControl(PolarizationMethod.POLAR_AOLP);
        }

        private void m_dp_contextmenu_polar_dolp_scaled_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllPolarizationMethods();
            m_dp_contextmenu_polar_dolp_scaled.IsChecked = true;
            SetPolarMethodAndContextControl(PolarizationMethod.POLAR_DOLP_SCALED);
        }

        private void m_dp_contextmenu_polar_aolp_scaled_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllPolarizationMethods();
            m_dp_contextmenu_polar_aolp_scaled.IsChecked = true;
            SetPolarMethodAndContextControl(PolarizationMethod.POLAR_AOLP_SCALED);
        }

        private void m_dp_contextmenu_polar_off_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllPolarizationMethods();
            m_dp_contextmenu_polar_off.IsChecked = true;
            SetPolarMethodAndContextControl(PolarizationMethod.POLAR_OFF);
        }

        private void uncheckAllPolarizationMethods()
        {
            m_dp_contextmenu_polar_off.IsChecked = false;
            m_dp_contextmenu_polar_quad.IsChecked = false;
            m_dp_contextmenu_polar_glare_reduction.IsChecked = false;
            m_dp_contextmenu_polar_dolp.IsChecked = false;
            m_dp_contextmenu_polar_aolp.IsChecked = false;
            m_dp_contextmenu_polar_dolp_scaled.IsChecked = false;
            m_dp_contextmenu_polar_aolp_scaled.IsChecked = false;
            m_dp_contextmenu_polar_stokes_grayscale.IsChecked = false;
        }

        /// <summary>
        /// Settings are reported first, so the host sees the new hold state even if the display
        /// update below fails.
        /// </summary>
        private void m_dp_contextmenu_hold_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OnSettingsChanged?.Invoke();
                // if there is no running capture and no snapped image, show the logo; otherwise keep the image rotated as set
                if (_keepAlive == false && _snappedLastImage == false)
                {
                    m_displayArea.Source = _logo;
                    StretchToFit();
                    PaintCrosshair(false);
                    rotateTransform.Angle = 0;
                    this.SetInferenceLabel(false, "");
                }
                else
                {
                    rotateTransform.Angle = _rotationAngle;
                }
            }
            catch (Exception e1)
            {
                log.Error("Problem changing Hold Image status", e1);
            }
        }

        private void ResetRotationAngle()
        {
            uncheckAllRotations();
            m_dp_contextmenu_0.IsChecked = true;
            _angle = RotationAngle._0;
            SetRotationAngle(RotationAngle._0);
        }

        /// <summary>
        /// Each rotation handler leaves one item checked, stores the enum in _angle for
        /// CurrentRotationAngle, and applies it through SetRotationAngle.
        /// </summary>
        private void m_dp_contextmenu_0_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllRotations();
            m_dp_contextmenu_0.IsChecked = true;
            _angle = RotationAngle._0;
            SetRotationAngle(RotationAngle._0);
        }

        private void m_dp_contextmenu_90_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllRotations();
            m_dp_contextmenu_90.IsChecked = true;
            _angle = RotationAngle._90;
            SetRotationAngle(RotationAngle._90);
        }

        private void m_dp_contextmenu_180_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllRotations();
            m_dp_contextmenu_180.IsChecked = true;
            _angle = RotationAngle._180;
            SetRotationAngle(RotationAngle._180);
        }

        private void m_dp_contextmenu_270_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllRotations();
            m_dp_contextmenu_270.IsChecked = true;
            _angle = RotationAngle._270;
            SetRotationAngle(RotationAngle._270);
        }

        private void uncheckAllRotations()
        {
            m_dp_contextmenu_0.IsChecked = false;
            m_dp_contextmenu_90.IsChecked = false;
            m_dp_contextmenu_180.IsChecked = false;
            m_dp_contextmenu_270.IsChecked = false;
        }

        /// <summary>
        /// log4net's ILog has no Notice method, so the message is logged through the underlying
        /// ILogger at Level.Notice.
        /// </summary>
        public static void Notice(ILog log, object message, System.Exception ex = null)
        {
            log.Logger.Log(null, Level.Notice, message, ex);
        }

        /// <summary>
        /// Opens the frame-rate dialog modally near the control. The limiter fields change only
        /// when the dialog reports new changes; for example, 25 displayed frames per second gives
        /// an interval of 40 ms.
        /// </summary>
        private void LimitFPSMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (_fpsControl == null)
            {
                InitializeFPSControlWindow();
            }
            _fpsControl.NewChangesMade = false;

            //Get the location of the main window so we can set the GUI in a more desireable place
            var mainWindowPoint = this.PointToScreen(new Point(0, 0));
            // The dialog is placed a third of the way across the control, with its bottom edge at
            // the control's vertical middle.
            _fpsControl.Left = mainWindowPoint.X + this.ActualWidth / 3;
            _fpsControl.Top = mainWindowPoint.Y - _fpsControl.Height + this.ActualHeight / 2;
            _fpsControl.ShowDialog();
            if (_fpsControl.NewChangesMade)
            {
                _limitDisplayedFPS = _fpsControl.EnableFPSControl;
                _desiredDisplayedFPS = _fpsControl.DisplayedFPS;
                _desiredFPSInterval = 1000.0f / _desiredDisplayedFPS;
            }
        }

        /// <summary>
        /// The dialog starts with the limit off and, when a capture thread exists, at the measured
        /// converted frame rate. Its Closing event hides it, so it can be shown again.
        /// </summary>
        private void InitializeFPSControlWindow()
        {
            _fpsControl = new DisplayedFPSControl();
            _fpsControl.Closing += fpsControl_Closing;
            if (_cameraThread != null)
                _fpsControl.DisplayedFPS = (float)_processedFrameRate.GetFrameRate(); //assign the start up value with our measured converted FPS
            _fpsControl.EnableFPSControl = false;
        }

        private void fpsControl_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            _fpsControl.Hide();

        }

        /// <summary>
        /// The chosen color is made opaque, since only its red, green and blue parts are used.
        /// </summary>
        private void m_dp_contextmenu_crosshair_color_OnClick(object sender, RoutedEventArgs e)
        {
            var cd = new System.Windows.Forms.ColorDialog();
            var result = cd.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                _crosshairColor = new SolidColorBrush(Color.FromRgb(cd.Color.R, cd.Color.G, cd.Color.B));
                _horizontal.Stroke = _crosshairColor;
                _horizontal.Fill = _crosshairColor;
                _vertical.Stroke = _crosshairColor;
                _vertical.Fill = _crosshairColor;
            }
        }

        /// <summary>
        /// A new dialog is built each time from the current values. On OK the values are applied,
        /// the crosshair is redrawn or kept hidden according to _drawCrosshair, and the settings
        /// are saved.
        /// </summary>
        private void m_dp_contextmenu_crosshair_config_OnClick(object sender, RoutedEventArgs e)
        {
            _crosshairControl = new CrosshairControl(_crosshairLineLength, _crosshairStrokeThickness, _crosshairOffsetX, _crosshairOffsetY);
            if (_crosshairControl.ShowDialog().Value)
            {
                _crosshairOffsetX = _crosshairControl.OffsetX;
                _crosshairOffsetY = _crosshairControl.OffsetY;
                _crosshairLineLength = _crosshairControl.LineLength;
                _crosshairStrokeThickness = _crosshairControl.StrokeThickness;

                PaintCrosshair(_drawCrosshair);
                this.SaveSettings();
            }
        }

        /// <summary>
        /// Only one heatmap window is open at a time. It is non-modal and starts from the shared
        /// static values and the current polarization method.
        /// </summary>
        private void m_dp_contextmenu_heatmap_config_OnClick(object sender, RoutedEventArgs e)
        {
            if (_heatMapControl == null)
            {
                _heatMapControl = new HeatmapControl(_heatMapLowerColor, _heatMapUpperColor, _heatMapLowerROI, _heatMapUpperROI, this.PolarHandle.PolarizationMethod);
                _heatMapControl.Closed += OnHeatmapClosed;
                _heatMapControl.Show();
            }
        }

        /// <summary>
        /// Copies the window's final values back into the static fields, saves them, and forgets
        /// the window so the next click opens a new one.
        /// </summary>
        private void OnHeatmapClosed(Object sender, EventArgs e)
        {
            _heatMapLowerColor = _heatMapControl.LowerColor;
            _heatMapUpperColor = _heatMapControl.UpperColor;
            _heatMapLowerROI = _heatMapControl.LowerROI;
            _heatMapUpperROI = _heatMapControl.UpperROI;
            SaveSettings();
            _heatMapControl = null;
        }

        /// <summary>
        /// Opens a single non-modal window, or brings the existing one to the front. Its apply
        /// event updates the label settings while the window stays open.
        /// </summary>
        private void m_dp_contextmenu_inference_config_OnClick(object sender, RoutedEventArgs e)
        {
            if (_inferenceControl == null)
            {
                this._inferenceControl = new InferenceControl(this._inferenceLabelFilePath, this._inferenceLabelMinConfidence,
                    this._inferenceLabelFontFamily, this._inferenceLabelFontSize, this._inferenceLabelFontColor);
                this._inferenceControl.Closed += OnInferenceClosed;
                this._inferenceControl.NotifyInferenceAppliedEvent += InferenceApplyClicked;
                _inferenceControl.Show();
            }
            else
            {
                _inferenceControl.Activate();   
            }
        }

        private void OnInferenceClosed(Object sender, EventArgs e)
        {
            _inferenceControl = null;
        }

        /// <summary>
        /// Applies the window's values, reloads the label file from the new path and persists them.
        /// </summary>
        private void InferenceApplyClicked()
        {
            if (this._inferenceControl != null)
            {
                _inferenceLabelFilePath = _inferenceControl.InferenceLabelFilePath;
                _inferenceLabelMinConfidence = _inferenceControl.InferenceMinConfidence;
                _inferenceLabelFontFamily = _inferenceControl.InferenceFontFamily;
                _inferenceLabelFontSize = _inferenceControl.InferenceFontSize;
                _inferenceLabelFontColor = _inferenceControl.InferenceFontColor;

                LoadInferenceLabelFile();
                this.SaveSettings();
            }
        }

        /// <summary>
        /// Rebuilds the map from class id to label from a text file, one label per line starting at
        /// id 0; for example, a file with the lines cat and dog maps 0 to cat and 1 to dog. The map
        /// is cleared first, so an empty path leaves it empty, a failed read leaves it partial, and
        /// a read error is shown in a message box.
        /// </summary>
        private void LoadInferenceLabelFile()
        {
            _inferenceLabelMap.Clear();
            if (_inferenceLabelFilePath.Length == 0)
                return;

            StreamReader streamReader = null;
            try
            {
                streamReader = new StreamReader(_inferenceLabelFilePath);
                var lineNumber = 0U;
                string line = null;
                while ((line = streamReader.ReadLine()) != null)
                {
                    _inferenceLabelMap.Add(lineNumber, line);
                    lineNumber++;                    
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Unable to load inference label control from file: " + _inferenceLabelFilePath + "\n\nException:\n" + e.Message,
                    "Inference Label Control", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                if (streamReader != null)
                    streamReader.Close();
            }
        }

        private void m_dp_contextmenu_loupe_config_OnClick(object sender, RoutedEventArgs e)
        {
            _loupeControl = new LoupeControl(_loupeWindowWidth, _loupeWindowHeight, _loupeAspectRatio);
            if (_loupeControl.ShowDialog().Value)
            {
                // Reset the default
                _loupeWindowHeight = _loupeControl.LoupeHeight;
                _loupeWindowWidth = _loupeControl.LoupeWidth;
                _loupeAspectRatio = _loupeControl.LoupeAspectRatio;
                LoupeRectangle.Height = _loupeWindowHeight;
                LoupeRectangle.Width = _loupeWindowWidth;
                this.SaveSettings();
            }
        }

        /// <summary>
        /// Copies the persisted values into the fields. Crosshair and loupe values reach the screen
        /// only when they are next drawn, while the label file is reloaded immediately. The stored
        /// font color string must convert to a solid color brush.
        /// </summary>
        public void ApplySettings(PersistentSettings settings)
        {
            _applyingSettings = true;
            _crosshairOffsetX = settings.ImageDrawingWindowPersistentSettings.CrosshairOffsetX;
            _crosshairOffsetY = settings.ImageDrawingWindowPersistentSettings.CrosshairOffsetY;
            _crosshairLineLength = settings.ImageDrawingWindowPersistentSettings.CrosshairLineLength;
            _crosshairStrokeThickness = settings.ImageDrawingWindowPersistentSettings.CrosshairStrokeThickness;

            _loupeWindowHeight = settings.ImageDrawingWindowPersistentSettings.LoupeHeight;
            _loupeWindowWidth = settings.ImageDrawingWindowPersistentSettings.LoupeWidth;
            _loupeAspectRatio = settings.ImageDrawingWindowPersistentSettings.LoupeZoomRatio;

            _heatMapLowerColor = settings.ImageDrawingWindowPersistentSettings.HeatmapLowerColor;
            _heatMapUpperColor = settings.ImageDrawingWindowPersistentSettings.HeatmapUpperColor;
            _heatMapLowerROI = settings.ImageDrawingWindowPersistentSettings.HeatmapLowerROI;
            _heatMapUpperROI = settings.ImageDrawingWindowPersistentSettings.HeatmapUpperROI;

            _showInferenceLabel = settings.ImageDrawingWindowPersistentSettings.ShowInferenceLabel;
            _inferenceLabelFilePath = settings.ImageDrawingWindowPersistentSettings.InferenceLabelFilePath;
            _inferenceLabelMinConfidence = settings.ImageDrawingWindowPersistentSettings.InferenceLabelMinConfidence;
            _inferenceLabelFontSize = settings.ImageDrawingWindowPersistentSettings.InferenceLabelFontSize;
            _inferenceLabelFontFamily = new FontFamily(settings.ImageDrawingWindowPersistentSettings.InferenceLabelFontFamily);
            _inferenceLabelFontColor = (SolidColorBrush)new BrushConverter().ConvertFromString(settings.ImageDrawingWindowPersistentSettings.InferenceLabelFontColor);
            LoadInferenceLabelFile();

            _saveImageAsDisplayed = settings.ImageDrawingWindowPersistentSettings.SaveImageAsDisplayed;
            _applyingSettings = false;
        }

        /// <summary>
        /// Reverse of ApplySettings: writes the current values into the settings object, storing
        /// the brush and the font family as strings.
        /// </summary>
        public void FetchSettings(PersistentSettings settings)
        {
            settings.ImageDrawingWindowPersistentSettings.CrosshairOffsetX = _crosshairOffsetX;
            settings.ImageDrawingWindowPersistentSettings.CrosshairOffsetY = _crosshairOffsetY;
            settings.ImageDrawingWindowPersistentSettings.CrosshairLineLength = _crosshairLineLength;
            settings.ImageDrawingWindowPersistentSettings.CrosshairStrokeThickness = _crosshairStrokeThickness;
            settings.ImageDrawingWindowPersistentSettings.LoupeHeight = _loupeWindowHeight;
            settings.ImageDrawingWindowPersistentSettings.LoupeWidth = _loupeWindowWidth;
            settings.ImageDrawingWindowPersistentSettings.LoupeZoomRatio = _loupeAspectRatio;

            settings.ImageDrawingWindowPersistentSettings.HeatmapLowerColor = _heatMapLowerColor;
            settings.ImageDrawingWindowPersistentSettings.HeatmapUpperColor = _heatMapUpperColor;
            settings.ImageDrawingWindowPersistentSettings.HeatmapLowerROI = _heatMapLowerROI;
            settings.ImageDrawingWindowPersistentSettings.HeatmapUpperROI = _heatMapUpperROI;

            settings.ImageDrawingWindowPersistentSettings.ShowInferenceLabel = _showInferenceLabel;
            settings.ImageDrawingWindowPersistentSettings.InferenceLabelFilePath = _inferenceLabelFilePath;
            settings.ImageDrawingWindowPersistentSettings.InferenceLabelMinConfidence = _inferenceLabelMinConfidence;
            settings.ImageDrawingWindowPersistentSettings.InferenceLabelFontSize = _inferenceLabelFontSize;
            settings.ImageDrawingWindowPersistentSettings.InferenceLabelFontColor = _inferenceLabelFontColor.ToString();
            settings.ImageDrawingWindowPersistentSettings.InferenceLabelFontFamily = _inferenceLabelFontFamily.ToString();

            settings.ImageDrawingWindowPersistentSettings.SaveImageAsDisplayed = _saveImageAsDisplayed;
        }

        /// <summary>
        /// Reloads the stored settings before overwriting this control's section, so sections
        /// written elsewhere since the last load are kept, then saves. Does nothing while
        /// ApplySettings is running.
        /// </summary>
        public void SaveSettings()
        {
            if (this._applyingSettings == true)
                return;
            else
            {
                _settings.LoadPersistentSettings();
                this.FetchSettings(_settings);
                _settings.SavePersistentSettings();
            }
        }

        /// <summary>
        /// Shared polarization helper. The conversion path asks it for polarization images, and
        /// PixelFormatUpdate and the polarization menu handlers set its support level and method.
        /// </summary>
        public Polarization PolarHandle
        {
            get
            {
                return _polarHandle;
            }
        }
    }
}
