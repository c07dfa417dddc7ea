// Stand-in for the Vimba camera SDK (a device; not served): one simulated Alvium 1800 U-158m (1456 x 1088
// mono sensor, Mono8 frames). The ROI, binning and pixel format features are writable only while
// acquisition is stopped; a binning change fits width, height and offsets into the binned sensor. Between
// AcquisitionStart and AcquisitionStop, with capture started and trigger mode off, every 40 ms the oldest
// queued frame is filled and handed to OnFrameReceived on a background thread: a Gaussian spot (sigma 60
// sensor pixels at (760, 520)) on a black level of 2, its peak 200 counts at 5 ms exposure and 0 dB,
// scaled with exposure and gain (and with vertical binning in Sum mode).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace AVT.VmbAPINET
{
    public class Frame
    {
        public Frame(long bufferSize)
        {
            Buffer = new byte[bufferSize];
        }

        public byte[] Buffer { get; }
        public ulong FrameID { get; internal set; }
        public ulong Timestamp { get; internal set; }
        public VmbFrameStatusType ReceiveStatus { get; internal set; }
    }

    public class Camera
    {
        private const int SensorColumns = 1456;
        private const int SensorRows = 1088;
        private const int FramePeriodMs = 40;
        private const double BlackLevel = 2;
        private const double SpotPeak = 200;
        private const double SpotReferenceExposure = 5000;
        private const double SpotCenterX = 760;
        private const double SpotCenterY = 520;
        private const double SpotSigma = 60;

        private readonly object sync = new object();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly List<Frame> announced = new List<Frame>();
        private readonly Queue<Frame> queued = new Queue<Frame>();
        private readonly Feature width, height, offsetX, offsetY, binningH, binningV, binningVMode, exposure, gain, triggerMode;
        private bool isOpen;
        private bool capturing;
        private Thread acquisition;
        private ulong frameId;

        public delegate void OnFrameReceivedHandler(Frame frame);

        public event OnFrameReceivedHandler OnFrameReceived;

        internal Camera()
        {
            Func<bool> open = () => isOpen;
            Func<bool> always = () => true;
            Func<bool> stopped = () => acquisition == null;

            width = new Feature("Width", SensorColumns, () => 8, () => SensorColumns / binningH.Int - offsetX.Int, 8, open, stopped);
            height = new Feature("Height", SensorRows, () => 8, () => SensorRows / binningV.Int - offsetY.Int, 2, open, stopped);
            offsetX = new Feature("OffsetX", 0, () => 0, () => SensorColumns / binningH.Int - width.Int, 8, open, stopped);
            offsetY = new Feature("OffsetY", 0, () => 0, () => SensorRows / binningV.Int - height.Int, 2, open, stopped);
            binningH = new Feature("BinningHorizontal", 1, () => 1, () => 8, 1, open, stopped, FitRegion);
            binningV = new Feature("BinningVertical", 1, () => 1, () => 8, 1, open, stopped, FitRegion);
            binningVMode = new Feature("BinningVerticalMode", open, stopped, "Sum", "Average");
            exposure = new Feature("ExposureTime", SpotReferenceExposure, 13.6, 1e7, open, always);
            gain = new Feature("Gain", 0.0, 0, 48, open, always);
            triggerMode = new Feature("TriggerMode", open, always, "Off", "On");

            Features = new FeatureCollection(
                width, height, offsetX, offsetY, binningH, binningV, binningVMode, exposure, gain, triggerMode,
                new Feature("WidthMax", () => SensorColumns / binningH.Int, open),
                new Feature("HeightMax", () => SensorRows / binningV.Int, open),
                new Feature("PayloadSize", () => width.Int * height.Int, open),
                new Feature("PixelFormat", open, stopped, "Mono8"),
                new Feature("ExposureAuto", open, always, "Off", "Continuous"),
                new Feature("GainAuto", open, always, "Off", "Continuous"),
                new Feature("DeviceLinkThroughputLimit", 450000000, () => 1000, () => 450000000, 1, open, always),
                new Feature("AcquisitionMode", open, always, "Continuous"),
                new Feature("AcquisitionStart", StartAcquisition, open),
                new Feature("AcquisitionStop", StopAcquisition, open),
                new Feature("AcquisitionFrameRateEnable", false, open, always),
                new Feature("CorrectionSelector", open, always, "DefectPixelCorrection", "FixedPatternNoiseCorrection"),
                new Feature("CorrectionMode", open, always, "Off", "On"),
                new Feature("CorrectionSet", open, always, "Preset", "User"),
                new Feature("AdaptiveNoiseSuppressionFactor", 1.0, 1, 3, open, always),
                new Feature("TriggerSelector", open, always, "FrameStart"),
                new Feature("TriggerSource", open, always, "Software", "Line0"));
        }

        public string Id => "DEV_1AB22C00A1B2";
        public string Name => "Allied Vision 1800 U-158m";
        public string Model => "1800 U-158m";
        public string SerialNumber => "00A1B2";
        public string InterfaceID => "VimbaUSBInterface_0x0";

        public VmbAccessModeType PermittedAccess => isOpen ? VmbAccessModeType.VmbAccessModeRead : VmbAccessModeType.VmbAccessModeFull | VmbAccessModeType.VmbAccessModeRead;

        public FeatureCollection Features { get; }

        internal void Open()
        {
            lock (sync)
            {
                if (isOpen)
                    throw new VimbaException($"Camera {Id} is already open");
                isOpen = true;
            }
        }

        public void Close()
        {
            CheckOpen();
            CloseOnShutdown();
        }

        internal void CloseOnShutdown()
        {
            lock (sync)
            {
                acquisition = null;
                capturing = false;
                queued.Clear();
                announced.Clear();
                isOpen = false;
            }
        }

        public void AnnounceFrame(Frame frame)
        {
            CheckOpen();
            lock (sync)
                announced.Add(frame);
        }

        public void RevokeAllFrames()
        {
            CheckOpen();
            lock (sync)
            {
                queued.Clear();
                announced.Clear();
            }
        }

        public void StartCapture()
        {
            CheckOpen();
            capturing = true;
        }

        public void EndCapture()
        {
            CheckOpen();
            if (!capturing)
                throw new VimbaException("Capture is not started");
            capturing = false;
        }

        public void FlushQueue()
        {
            CheckOpen();
            lock (sync)
                queued.Clear();
        }

        public void QueueFrame(Frame frame)
        {
            CheckOpen();
            lock (sync)
            {
                if (!capturing || !announced.Contains(frame))
                    throw new VimbaException("Frame cannot be queued: capture not started or frame not announced");
                queued.Enqueue(frame);
            }
        }

        private void CheckOpen()
        {
            if (!isOpen)
                throw new VimbaException($"Camera {Id} is not open");
        }

        private void FitRegion()
        {
            width.Int = Math.Min(width.Int, SensorColumns / binningH.Int) / 8 * 8;
            height.Int = Math.Min(height.Int, SensorRows / binningV.Int) / 2 * 2;
            offsetX.Int = Math.Min(offsetX.Int, SensorColumns / binningH.Int - width.Int) / 8 * 8;
            offsetY.Int = Math.Min(offsetY.Int, SensorRows / binningV.Int - height.Int) / 2 * 2;
        }

        private void StartAcquisition()
        {
            lock (sync)
            {
                if (acquisition != null)
                    return;
                acquisition = new Thread(Deliver) { IsBackground = true, Name = "Vimba simulated acquisition" };
                acquisition.Start();
            }
        }

        private void StopAcquisition()
        {
            lock (sync)
                acquisition = null;
        }

        private void Deliver()
        {
            while (true)
            {
                // Frames come every 40 ms whatever the exposure time, ROI or
                // DeviceLinkThroughputLimit. A real camera cannot deliver frames faster than its
                // exposure time allows, so long exposures slow it down.
                Thread.Sleep(FramePeriodMs);
                Frame frame = null;
                lock (sync)
                {
                    if (acquisition != Thread.CurrentThread)
                        return;
                    // With TriggerMode On this stub delivers no frame at all, and it offers no
                    // software trigger command. A real camera in trigger mode delivers one frame
                    // per trigger.
                    if (capturing && queued.Count > 0 && triggerMode.Choice == "Off")
                    {
                        frame = queued.Dequeue();
                        Fill(frame);
                    }
                }

                if (frame == null)
                    continue;
                try
                {
                    OnFrameReceived?.Invoke(frame);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Frame callback failed: " + ex.Message);
                }
            }
        }

        private void Fill(Frame frame)
        {
            int columns = (int)width.Int, rows = (int)height.Int;
            long binX = binningH.Int, binY = binningV.Int;
            frame.FrameID = frameId++;
            frame.Timestamp = (ulong)(clock.ElapsedTicks * 1e6 / Stopwatch.Frequency);
            if (frame.Buffer.Length < columns * rows)
            {
                frame.ReceiveStatus = VmbFrameStatusType.VmbFrameStatusTooSmall;
                return;
            }

            frame.ReceiveStatus = VmbFrameStatusType.VmbFrameStatusComplete;
            // ExposureAuto and GainAuto are ignored: the spot level always follows the
            // ExposureTime and Gain values. A real camera with either set to Continuous adjusts
            // that value itself.
            double peak = SpotPeak * exposure.Float / SpotReferenceExposure * Math.Pow(10, gain.Float / 20) * (binningVMode.Choice == "Sum" ? binY : 1);
            var profileX = new double[columns];
            for (int i = 0; i < columns; i++)
                profileX[i] = Gauss((offsetX.Int + i + 0.5) * binX - SpotCenterX);
            for (int j = 0; j < rows; j++)
            {
                double row = peak * Gauss((offsetY.Int + j + 0.5) * binY - SpotCenterY);
                for (int i = 0; i < columns; i++)
                    frame.Buffer[j * columns + i] = (byte)Math.Min(255, BlackLevel + row * profileX[i] + 0.5);
            }
        }

        private static double Gauss(double distance) => Math.Exp(-distance * distance / (2 * SpotSigma * SpotSigma));
    }
}
