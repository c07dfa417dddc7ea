// Stand-in for the SpinnakerNET camera SDK (a device; not served): one simulated Chameleon3 CM3-U3-13Y3M
// (1280 x 1024 mono sensor). Its nodes keep their values in memory; the transport-layer nodes read at any
// time, the camera nodes only after Init, and the image format nodes (pixel format, ROI, binning, reverse,
// acquisition and exposure mode) are writable only while the camera is not streaming. Width and height
// reach the full sensor only with the offsets at 0. Exposure time is writable only with ExposureAuto Off
// and ExposureMode Timed, gain only with GainAuto Off. Each grab (every 5 ms) is a Gaussian spot on a
// black level of 2, its peak 180 counts at 10 ms exposure and 0 dB, scaled with exposure and gain.
// GetNextImage with a timeout waits out the timeout before it reports that no frame came.
using System;
using System.Diagnostics;
using System.Threading;
using SpinnakerNET.GenApi;

namespace SpinnakerNET
{
    public interface IManagedCamera
    {
        StringNode DeviceID { get; }
        StringNode DeviceSerialNumber { get; }
        StringNode DeviceModelName { get; }
        Enumeration AcquisitionMode { get; }
        Enumeration ExposureAuto { get; }
        Enumeration ExposureMode { get; }
        Float ExposureTime { get; }
        Enumeration GainAuto { get; }
        Float Gain { get; }
        Enumeration PixelFormat { get; }
        Integer SensorWidth { get; }
        Integer SensorHeight { get; }
        Integer Width { get; }
        Integer Height { get; }
        Integer OffsetX { get; }
        Integer OffsetY { get; }
        Integer BinningVertical { get; }
        BoolNode ReverseX { get; }
        BoolNode ReverseY { get; }
        Enumeration TriggerMode { get; }
        Enumeration TriggerSource { get; }
        Enumeration TriggerSelector { get; }
        Enumeration TriggerOverlap { get; }
        Enumeration TriggerActivation { get; }
        INodeMap GetTLDeviceNodeMap();
        INodeMap GetNodeMap();
        void Init();
        void DeInit();
        bool IsInitialized();
        bool IsStreaming();
        void BeginAcquisition();
        void EndAcquisition();
        IManagedImage GetNextImage();
        IManagedImage GetNextImage(ulong grabTimeout);
    }

    public class ManagedCamera : IManagedCamera
    {
        private const int SensorColumns = 1280;
        private const int SensorRows = 1024;
        private const int StreamBufferCount = 10;
        private const int FramePeriodMs = 5;
        private const double BlackLevel = 2;
        private const double SpotPeak = 180;
        private const double SpotReferenceExposure = 10000;
        private const double SpotCenterX = 704;
        private const double SpotCenterY = 460;
        private const double SpotSigma = 80;

        private readonly object sync = new object();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly NodeMap tlDeviceNodeMap;
        private readonly NodeMap nodeMap;
        private bool attached = true;
        private bool initialized;
        private bool streaming;
        private int acquisition;
        private int heldBuffers;
        private int framesInAcquisition;
        private ulong frameId;

        public ManagedCamera()
        {
            Func<bool> open = () => initialized;
            Func<bool> idle = () => !streaming;

            DeviceID = new StringNode("DeviceID", "USB-1E10-3300-17123456", null, null);
            DeviceSerialNumber = new StringNode("DeviceSerialNumber", "17123456", null, null);
            DeviceModelName = new StringNode("DeviceModelName", "Chameleon3 CM3-U3-13Y3M", null, null);
            tlDeviceNodeMap = new NodeMap(new INode[]
            {
                new Category("DeviceInformation", DeviceID, DeviceSerialNumber, new StringNode("DeviceVendorName", "FLIR", null, null), DeviceModelName,
                    new StringNode("DeviceDisplayName", "FLIR Chameleon3 CM3-U3-13Y3M", null, null))
            });

            AcquisitionMode = Choice("AcquisitionMode", AcquisitionModeEnums.Continuous, open, idle);
            ExposureAuto = Choice("ExposureAuto", ExposureAutoEnums.Continuous, open, () => true);
            ExposureMode = Choice("ExposureMode", ExposureModeEnums.Timed, open, idle);
            ExposureTime = new Float("ExposureTime", SpotReferenceExposure, 10, 1e6, open, () => ExposureAuto.Raw == "Off" && ExposureMode.Raw == "Timed");
            GainAuto = Choice("GainAuto", GainAutoEnums.Continuous, open, () => true);
            Gain = new Float("Gain", 0, 0, 24, open, () => GainAuto.Raw == "Off");
            PixelFormat = Choice("PixelFormat", PixelFormatEnums.Mono16, open, idle);
            SensorWidth = new Integer("SensorWidth", SensorColumns, () => SensorColumns, () => SensorColumns, open, () => false);
            SensorHeight = new Integer("SensorHeight", SensorRows, () => SensorRows, () => SensorRows, open, () => false);
            Width = new Integer("Width", 640, () => 16, () => SensorColumns - OffsetX.Raw, open, idle);
            Height = new Integer("Height", 480, () => 2, () => SensorRows / BinningVertical.Raw - OffsetY.Raw, open, idle);
            OffsetX = new Integer("OffsetX", 320, () => 0, () => SensorColumns - Width.Raw, open, idle);
            OffsetY = new Integer("OffsetY", 272, () => 0, () => SensorRows / BinningVertical.Raw - Height.Raw, open, idle);
            BinningVertical = new Integer("BinningVertical", 1, () => 1, () => 4, open, idle, () => { OffsetY.Clamp(); Height.Clamp(); });
            ReverseX = new BoolNode("ReverseX", false, open, idle);
            ReverseY = new BoolNode("ReverseY", false, open, idle);
            TriggerMode = Choice("TriggerMode", TriggerModeEnums.Off, open, () => true);
            TriggerSource = Choice("TriggerSource", TriggerSourceEnums.Software, open, () => true);
            TriggerSelector = Choice("TriggerSelector", TriggerSelectorEnums.FrameStart, open, () => true);
            TriggerOverlap = Choice("TriggerOverlap", TriggerOverlapEnums.Off, open, () => true);
            TriggerActivation = Choice("TriggerActivation", TriggerActivationEnums.RisingEdge, open, () => true);
            nodeMap = new NodeMap(new INode[]
            {
                AcquisitionMode, ExposureAuto, ExposureMode, ExposureTime, GainAuto, Gain, PixelFormat, SensorWidth, SensorHeight,
                Width, Height, OffsetX, OffsetY, BinningVertical, ReverseX, ReverseY,
                TriggerMode, TriggerSource, TriggerSelector, TriggerOverlap, TriggerActivation
            });
        }

        /// <summary>False unplugs the camera: it leaves the camera list, loses its initialization and stops streaming.</summary>
        public bool Attached
        {
            get => attached;
            set
            {
                lock (sync)
                {
                    attached = value;
                    if (!value)
                        initialized = streaming = false;
                }
            }
        }

        public StringNode DeviceID { get; }
        public StringNode DeviceSerialNumber { get; }
        public StringNode DeviceModelName { get; }
        public Enumeration AcquisitionMode { get; }
        public Enumeration ExposureAuto { get; }
        public Enumeration ExposureMode { get; }
        public Float ExposureTime { get; }
        public Enumeration GainAuto { get; }
        public Float Gain { get; }
        public Enumeration PixelFormat { get; }
        public Integer SensorWidth { get; }
        public Integer SensorHeight { get; }
        public Integer Width { get; }
        public Integer Height { get; }
        public Integer OffsetX { get; }
        public Integer OffsetY { get; }
        public Integer BinningVertical { get; }
        public BoolNode ReverseX { get; }
        public BoolNode ReverseY { get; }
        public Enumeration TriggerMode { get; }
        public Enumeration TriggerSource { get; }
        public Enumeration TriggerSelector { get; }
        public Enumeration TriggerOverlap { get; }
        public Enumeration TriggerActivation { get; }

        public INodeMap GetTLDeviceNodeMap() => tlDeviceNodeMap;

        public INodeMap GetNodeMap() => nodeMap;

        public bool IsInitialized() => initialized;

        public void Init()
        {
            lock (sync)
            {
                CheckAttached();
                initialized = true;
            }
        }

        public void DeInit()
        {
            lock (sync)
                initialized = streaming = false;
        }

        public bool IsStreaming() => streaming;

        public void BeginAcquisition()
        {
            lock (sync)
            {
                CheckAttached();
                if (!initialized)
                    throw new SpinnakerException("Spinnaker: Camera is not initialized. [-1002]", Error.SPINNAKER_ERR_NOT_INITIALIZED);
                if (streaming)
                    throw new SpinnakerException("Spinnaker: Camera is already streaming. [-1012]", Error.SPINNAKER_ERR_ABORT);
                acquisition++;
                heldBuffers = 0;
                framesInAcquisition = 0;
                streaming = true;
            }
        }

        public void EndAcquisition()
        {
            lock (sync)
            {
                if (!streaming)
                    throw new SpinnakerException("Spinnaker: Camera is not started. [-1002]", Error.SPINNAKER_ERR_NOT_INITIALIZED);
                streaming = false;
            }
        }

        /// <summary>
        /// Without a timeout, this stub gives up after one frame period when no buffer is free.
        /// Spinnaker's parameterless GetNextImage, by contrast, waits without limit for the next
        /// image.
        /// </summary>
        public IManagedImage GetNextImage() => GetNextImage(0);

        public IManagedImage GetNextImage(ulong grabTimeout)
        {
            // Each call sleeps a fixed 5 ms, whatever the exposure time. At long exposures the
            // stub therefore yields frames faster than a real camera can, since a real camera's
            // exposure time bounds its frame rate.
            Thread.Sleep(FramePeriodMs);
            lock (sync)
            {
                CheckAttached();
                if (!streaming)
                    throw new SpinnakerException("Spinnaker: Camera is not started. [-1002]", Error.SPINNAKER_ERR_NOT_INITIALIZED);
                // TriggerMode is never consulted here, so frames keep coming even with TriggerMode
                // On. A real camera in trigger mode delivers a frame only after a trigger.
                if (heldBuffers < StreamBufferCount && (AcquisitionMode.Raw == "Continuous" || framesInAcquisition == 0))
                {
                    heldBuffers++;
                    framesInAcquisition++;
                    return Capture();
                }
            }
            Thread.Sleep((int)Math.Min(int.MaxValue, Math.Max(FramePeriodMs, grabTimeout) - FramePeriodMs));
            throw new SpinnakerException("Spinnaker: Failed waiting for EventData on NEW_BUFFER_DATA event. [-1011]", Error.SPINNAKER_ERR_TIMEOUT);
        }

        internal void ReleaseBuffer(int imageAcquisition)
        {
            lock (sync)
            {
                if (imageAcquisition == acquisition && heldBuffers > 0)
                    heldBuffers--;
            }
        }

        private ManagedImage Capture()
        {
            var columns = (int)Width.Raw;
            var rows = (int)Height.Raw;
            var binning = BinningVertical.Raw;
            var mono16 = PixelFormat.Raw == nameof(PixelFormatEnums.Mono16);
            // Exposure and gain always come from their node values, even with ExposureAuto or
            // GainAuto at Continuous (their defaults here). A real camera in those modes sets
            // exposure and gain itself.
            var peak = SpotPeak * ExposureTime.Raw / SpotReferenceExposure * Math.Pow(10, Gain.Raw / 20);

            var profileX = new double[columns];
            for (var c = 0; c < columns; c++)
            {
                double x = OffsetX.Raw + c;
                profileX[c] = Spot(ReverseX.Raw ? SensorColumns - 1 - x : x, SpotCenterX);
            }
            var profileY = new double[rows];
            for (var r = 0; r < rows; r++)
            {
                var y = (OffsetY.Raw + r + 0.5) * binning - 0.5;
                profileY[r] = Spot(ReverseY.Raw ? SensorRows - 1 - y : y, SpotCenterY);
            }

            var bytesPerPixel = mono16 ? 2 : 1;
            var data = new byte[columns * rows * bytesPerPixel];
            for (var r = 0; r < rows; r++)
            {
                for (var c = 0; c < columns; c++)
                {
                    var level = BlackLevel + peak * profileX[c] * profileY[r];
                    var i = (r * columns + c) * bytesPerPixel;
                    if (mono16)
                    {
                        var value = (int)Math.Min(65535, Math.Round(level * 256));
                        data[i] = (byte)value;
                        data[i + 1] = (byte)(value >> 8);
                    }
                    else
                    {
                        data[i] = (byte)Math.Min(255, Math.Round(level));
                    }
                }
            }

            var format = mono16 ? PixelFormatEnums.Mono16 : PixelFormatEnums.Mono8;
            var timeStamp = (ulong)(clock.Elapsed.Ticks * 100);
            return new ManagedImage((uint)columns, (uint)rows, (uint)OffsetX.Raw, (uint)OffsetY.Raw, format, data, ++frameId, timeStamp, this, acquisition);
        }

        private static double Spot(double position, double center) =>
            Math.Exp(-(position - center) * (position - center) / (2 * SpotSigma * SpotSigma));

        private static Enumeration Choice<T>(string name, T value, Func<bool> readable, Func<bool> writable) where T : Enum =>
            new Enumeration(name, value.ToString(), Enum.GetNames(typeof(T)), readable, writable);

        private void CheckAttached()
        {
            if (!attached)
                throw new SpinnakerException("Spinnaker: The device has been removed. [-1010]", Error.SPINNAKER_ERR_IO);
        }
    }
}
