/*
 * Wraps an Allied Vision camera, driven through the Vimba .NET API, behind the CameraBase/ICamera
 * contract. GetCameras lazily creates and starts one static Vimba system object and turns every
 * listed device into a CameraInfo, and GetCamera wraps one of those entries. Initialize then opens
 * the device by Id, applies an optional DeviceConfiguration and reads back sensor size, ROI,
 * exposure and gain. StartAcquisitionAsync announces and queues a small ring of frame buffers;
 * Camera_OnFrameReceived copies each complete frame into QueueCameraFrame and requeues the buffer,
 * and GetLastFrame dequeues from FrameQueue and adds histogram statistics. Settings that need a
 * stopped stream go through StopAcquisitionForAction, while StopAcquisitionAsync tears the stream
 * down and closes the device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using AVT.VmbAPINET;

using EvmeVia.Cameras;
using EvmeVia.Cameras.Models;

namespace EvmeVia.Cameras.AlliedVision.Vimba
{
    // @cond
    public class VimbaCamera : CameraBase, ICamera
    {
        /// <summary>
        /// One Vimba system object for the whole process, shared by every VimbaCamera instance.
        /// GetCameras creates it, while Initialize and CleanUp shut it down or restart it, so any
        /// change here affects all cameras at once.
        /// </summary>
        private static AVT.VmbAPINET.Vimba sys;
        /// <summary>
        /// Records whether Startup has run on sys, so GetCameras calls Startup only once until
        /// CleanUp clears the flag.
        /// </summary>
        private static bool isSysStarted;
        /// <summary>
        /// Buffers announced to the driver by StartCapture. The array is rebuilt on every
        /// StartCapture after the previous buffers are revoked, and Camera_OnFrameReceived requeues
        /// each buffer after its data is copied.
        /// </summary>
        private AVT.VmbAPINET.Frame[] FrameArray = null;
        /// <summary>
        /// Number of frame buffers that StartCapture allocates, announces and queues.
        /// </summary>
        private int FrameArraySize { get; set; } = 3;

        /// <summary>
        /// Opened Vimba camera handle, which stays null until Initialize opens it. Several members
        /// use it without a null check.
        /// </summary>
        public AVT.VmbAPINET.Camera Camera { get; set; }

        #region GetCameras

        /// <summary>
        /// Detect cameras supported by wrapper (this)
        /// </summary>
        /// 
        public static List<CameraInfo> GetCameras()
        {
            // Results are collected here and returned even when enumeration fails part way, so
            // callers get every camera added before the error.
            List<CameraInfo> cameras = new List<CameraInfo>();
            try
            {
                // The system object is created only once. If construction throws, an empty list is
                // returned and sys stays null, so the next call tries again.
                if (sys == null)
                {
                    try
                    {
                        sys = new AVT.VmbAPINET.Vimba();
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.Message);
                        Trace.WriteLine(ex.StackTrace);
                        return cameras;
                    }
                }

                // Startup is skipped once it has run. CleanUp resets the flag so the system can be
                // started again.
                if (!isSysStarted)
                {
                    sys.Startup();
                    isSysStarted = true;
                }

                string id;
                string name;
                string model;
                string sn;
                string iName;
                bool free;

                // Each property is read in its own try block. A VimbaException stores the
                // exception message in place of the value, so one unreadable property does not
                // drop the camera from the list.
                foreach (AVT.VmbAPINET.Camera camera in sys.Cameras)
                {
                    try
                    {
                        id = camera.Id;
                    }
                    catch (VimbaException ex)
                    {
                        id = ex.Message;
                    }

                    try
                    {
                        name = camera.Name;
                    }
                    catch (VimbaException ex)
                    {
                        name = ex.Message;
                    }

                    try
                    {
                        model = camera.Model;
                    }
                    catch (VimbaException ex)
                    {
                        model = ex.Message;
                    }

                    try
                    {
                        sn = camera.SerialNumber;
                    }
                    catch (VimbaException ex)
                    {
                        sn = ex.Message;
                    }

                    try
                    {
                        iName = camera.InterfaceID;
                    }
                    catch (VimbaException ex)
                    {
                        iName = ex.Message;
                    }

                    try
                    {
                        camera.PermittedAccess.ToString();
                        // Full access counts only when every bit of VmbAccessModeFull is present
                        // in PermittedAccess. A failing read counts as not free, so the entry is
                        // reported as locked.
                        free = (camera.PermittedAccess & VmbAccessModeType.VmbAccessModeFull) == VmbAccessModeType.VmbAccessModeFull;
                    }
                    catch (VimbaException)
                    {
                        free = false;
                    }

                    // Id is the value that Initialize later passes to OpenCameraByID.
                    cameras.Add(new CameraInfo
                    {
                        Vendor = "Allied Vision",
                        SerialNumber = sn,
                        Model = model,
                        Id = id,
                        IsLocked = !free,
                        IsVirtual = false,
                        Type = typeof(VimbaCamera)
                    });
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                Trace.WriteLine(ex.StackTrace);
            }

            return cameras;
        }

        /// <summary>
        /// No device access happens here; the camera is opened only by Initialize.
        /// </summary>
        public static ICamera GetCamera(CameraInfo cameraInfo)
        {
            return new VimbaCamera(cameraInfo);
        }

        // clean up vimba environment
        public static void CleanUp()
        {
            // Shutdown resets isSysStarted, so a later GetCameras call starts the system again.
            sys?.Shutdown();
            isSysStarted = false;
        }

        #endregion






        #region Events


        #endregion

        #region Constructors

        public VimbaCamera(CameraInfo info) : base(info)
        {

        }

        #endregion

        // 1. open camera and get properties
        // 2. load default camera settings
        // 3.1 setup image pipeline -> first check with camera Test Image (not rcognizeable)
        // 4. reserve image memory for image stream (3 image buffers because of VimbaC.dll even if file says (10)
        // https://alliedvisiontec.custhelp.com/app/answers/detail/a_id/4131
        // 5.1 start image acquisition to memory (non continuous)
        // 5.2 set image pipeline to accept incoming images

        /// <summary>
        /// Loads default settings 
        /// 1. sets or resets control registers
        /// 2. run initial register setup
        /// </summary>
        /// 
        public void Initialize(DeviceConfiguration initialConfiguration = null)
        {
            // Requires GetCameras to have created and started sys, because sys is used here
            // without a null check. The base class initializes before the device is opened.
            base.Initialize();

            try
            {
                // try one time
                try
                {
                    // 1. Open camera
                    Camera = sys.OpenCameraByID(this.Id, VmbAccessModeType.VmbAccessModeFull);
                }
                catch
                {
                    // A failed first open restarts the shared system once and retries. Because sys
                    // is static, the restart hits every VimbaCamera. A failure of the retry
                    // reaches the outer handler, which marks the camera as neither open nor
                    // connected when it is a VimbaException.
                    sys.Shutdown();
                    sys.Startup();
                    // 1. Open camera
                    Camera = sys.OpenCameraByID(this.Id, VmbAccessModeType.VmbAccessModeFull);
                }

                this.IsRoiAvalable = true;

                //  read initial throughput limit value
                this.UpdateDataThroughput();

                // IsOpened is the flag TryCloseVimbaCamera checks before it calls Close.
                this.IsOpened = true;

                // This flag must be true before SetInitialSettings runs, because _SetPixelBinning
                // returns early without it.
                this.IsBinningSupported = true;

                // 2. Get camera properties
                ReadSensorSizes();

                // Sensor sizes are read first so MaxWidth and MaxHeight are known when
                // SetCustomImageFormat checks the configured ROI. Without a configuration the
                // device keeps its current settings.
                if (initialConfiguration != null)
                {
                    this.SetInitialSettings(initialConfiguration);
                }

                // These values are read after the configuration is applied, so RoiSettings,
                // Exposure and Gain hold what the device actually has.
                this.ReadInitialROI();
                this.GetExposure();
                this.GetGain();

                // The frame handler is attached only here. StopAcquisitionAsync detaches it and
                // closes the camera, so frames arrive after a stop only once Initialize has run
                // again.
                Camera.OnFrameReceived += new Camera.OnFrameReceivedHandler(Camera_OnFrameReceived);
                this.IsExternalTriggeringSupported = true;



                this.IsExposureAutoAvailable = true;
                this.IsGainAutoAvailable = true;

                // An auto mode counts as on only for the exact value Continuous; any other mode
                // reads as off.
                this.IsExposureAuto = Camera.Features["ExposureAuto"].EnumValue == "Continuous";
                this.IsGainAuto = Camera.Features["GainAuto"].EnumValue == "Continuous";

                // The minimum is rounded up, so a device minimum of 12.5 is reported as 13 and
                // never falls below what the device accepts. The maximum is taken unchanged.
                this.ExposureRangeMin = Math.Ceiling(Camera.Features["ExposureTime"].FloatRangeMin);
                this.ExposureRangeMax = Camera.Features["ExposureTime"].FloatRangeMax;

                this.GainRangeMin = Camera.Features["Gain"].FloatRangeMin;
                this.GainRangeMax = Camera.Features["Gain"].FloatRangeMax;




                // This line is reached only when every step above succeeded. A VimbaException
                // anywhere leaves the camera disconnected, while other exception types propagate
                // once the finally block has run.
                IsConnected = true;
            }
            catch (VimbaException)
            {
                this.IsOpened = false;
                IsConnected = false;
            }


            finally
            {
                // IsConnecting is cleared on success and failure alike.
                IsConnecting = false;
            }
        }

        private void SetInitialSettings(DeviceConfiguration config)
        {
            // The ROI is applied only when it is enabled and its end lies strictly past its start
            // on both axes. For example, StartX 100 with EndX 100 is skipped and the device ROI
            // stays unchanged.
            if (config.IsROIEnabled && config.ROIStartX < config.ROIEndX && config.ROIStartY < config.ROIEndY)
            {
                // RoiSettings is filled before the device write. Initialize later overwrites it
                // through ReadInitialROI with the values the device holds.
                RoiSettings.EndX = config.ROIEndX;
                RoiSettings.EndY = config.ROIEndY;
                RoiSettings.StartX = config.ROIStartX;
                RoiSettings.StartY = config.ROIStartY;

                this.SetROIFromSettings(RoiSettings);
            }

          
            this.SetGain(config.Gain);
            // Milliseconds are multiplied by 1000 for ExposureTime, so 5 ms is written as 5000.
            this.SetExposure(config.ExposureTimeMs * 1000.0);
            this.SetAutoExposure(config.IsAutoExposureEnabled);
            this.SetAutoGain(config.IsAutoGainEnabled);
            // The throughput action is invoked inline here, without stopping acquisition first.
            this.SetDataThroughputActionFactory(config.DeviceThroughtPut).Invoke();
            // Binning goes last. _SetPixelBinning re-reads sensor sizes and the ROI, so whatever
            // format binning produces replaces the values read so far.
            this._SetPixelBinning(config.PixelBinning);

        }

        public void DeInitialize()
        {
            // The base class is torn down before the Vimba handle is closed. Closing is skipped
            // when the camera is not marked as open.
            base.DeInitialize();
            this.TryCloseVimbaCamera();
        }

        /// <summary>
        /// Returns a deferred action, so the same write can run inline or inside
        /// StopAcquisitionForAction. The target is clamped to the feature's integer range: with a
        /// range of 1000 to 50000000, a request of 10 becomes 1000 and 80000000 becomes 50000000.
        /// The clamped value stays in the captured parameter, and DataThroughput is refreshed from
        /// the device at the end whether or not the write succeeded.
        /// </summary>
        private Action SetDataThroughputActionFactory(long targetBytesPerSecond)
        {
            return () =>
            {
                // CXP Ultra 800 min = 120000000
                // MIN/MAX MAX = 50000000
                // Vmb.net min = 1000
                if ((Camera.Features["DeviceLinkThroughputLimit"].IsWritable()) && (Camera.Features["DeviceLinkThroughputLimit"].IsReadable()))
                {
                    try
                    {
                        if (targetBytesPerSecond < Camera.Features["DeviceLinkThroughputLimit"].IntRangeMin)
                        {
                            targetBytesPerSecond = Camera.Features["DeviceLinkThroughputLimit"].IntRangeMin;
                        }
                        if (targetBytesPerSecond > Camera.Features["DeviceLinkThroughputLimit"].IntRangeMax)
                        {
                            targetBytesPerSecond = Camera.Features["DeviceLinkThroughputLimit"].IntRangeMax;
                        }
                        Camera.Features["DeviceLinkThroughputLimit"].IntValue = targetBytesPerSecond;
                        Trace.Write(string.Format("Set DeviceLinkThroughputLimit to {0}", Camera.Features["DeviceLinkThroughputLimit"].IntValue));
                    }
                    catch (VimbaException ex)
                    {
                        Trace.WriteLine(ex.Message);
                    }
                }
                else
                {
                    Trace.WriteLine("Feature not readable");
                }

                Trace.WriteLine("Error setting DeviceLinkThroughputLimit");

                this.UpdateDataThroughput();

            };
        }

        /// <summary>
        /// Refreshes DataThroughput from the device. When there is no camera, or the feature cannot
        /// be read, the previous value is kept.
        /// </summary>
        public void UpdateDataThroughput()
        {
            if (Camera == null)
            {
                return;
            }

            if (!Camera.Features["DeviceLinkThroughputLimit"].IsReadable())
            {
                // something is wrong, cannot access current bandwidth
                return;
            }
            this.DataThroughput = Camera.Features["DeviceLinkThroughputLimit"].IntValue;
        }

        /// <summary>
        /// This will stop current acquisition if camera is acquiring data
        /// Exeutes action 
        /// Starts acquisition again
        /// </summary>
        /// <param name="targetBytesPerSecond"></param>
        public void SetDataThroughput(long targetBytesPerSecond)
        {
            // The first call applies the new limit; the second runs an empty action, which stops
            // and, when it was running, restarts acquisition once more. Each call blocks about two seconds.
            this.StopAcquisitionForAction(
            this.SetDataThroughputActionFactory(targetBytesPerSecond));

            this.StopAcquisitionForAction(() =>
            {

            });
        }

        /// <summary>
        /// Returns the upper bound of DeviceLinkThroughputLimit, or 0 when there is no camera or
        /// the feature cannot be read.
        /// </summary>
        public long GetMaxDataThroughput()
        {
            if (Camera == null)
            {
                return 0;
            }

            if (Camera.Features["DeviceLinkThroughputLimit"].IsReadable())
            {
                return Camera.Features["DeviceLinkThroughputLimit"].IntRangeMax;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// 1. Flush frame queue
        /// 2. Revoke frames
        /// 3. Calculate proper array size
        /// 4. Announce frames
        /// 5. Start capture
        /// 6. Queque all frames and start capture
        /// </summary>
        private void StartCapture()
        {
            // Old buffers are flushed and revoked first, so the driver holds none from an earlier
            // run when the new ring is announced.
            Camera.FlushQueue();
            Camera.RevokeAllFrames();
            this.ClearCameraFrameQueue();

            FrameArray = new Frame[FrameArraySize];
            // Currently, VimbaC.dll cannot process image segmentation matters, so image data of a frame cannot be segmented into several blocks.
            // Instead, one whole image size including as much memory as needed is kept to process the data in one piece.
            // Since VimbaC.dll has no knowledge of the pixel format applied, all it can do is to allocate enough RAM.

            // Example given in SDK states different values for now (844)
            int MagicOffset = 100 * 850 + 5000; // 85000
            // Each buffer gets the device payload size, but never less than MagicOffset bytes: a
            // payload of 50000 becomes 85000, while 2000000 is kept. PayloadSize is read on every
            // call, so the buffers follow the current image format.
            int payload = (int)Camera.Features["PayloadSize"].IntValue;
            if (payload < MagicOffset)
            {
                payload = MagicOffset;
            }

            // Every buffer is announced before the capture engine starts, and all of them are
            // queued only once it is running.
            for (int i = 0; i < FrameArraySize; i++)
            {
                FrameArray[i] = new Frame(payload);
                Camera.AnnounceFrame(FrameArray[i]);
            }
            Camera.StartCapture();

            for (int i = 0; i < FrameArraySize; i++)
            {
                // VmbFrameStatusComplete is fine for us
                Camera.QueueFrame(FrameArray[i]);
            }
        }

        public override async Task<bool> StartAcquisitionAsync()
        {
            // The short delay makes the method yield before it touches the device.
            await Task.Delay(10);
            // Without an opened camera nothing is started and false is returned.
            if (Camera == null)
            {
                return false;
            }
            // 3.1.1 set Alvium 1800 Advanced setup
            //Here you're looking for any features that might slow or hinder image acquisition, and set them accordingly. For example:
            //AcquisitionFrameRateEnable True
            //CorrectionSelector FixedPatternNoiseCorrection
            //CorrectionMode On
            //CorrectionSelector DefectPixelCorrection
            //CorrectionMode On
            //CorrectionSet Preset
            //AdaptiveNoiseSuppressionFactor 2
            this.SetupImageCorrection();

            //4. Setup Non-Continuous Mode 
            //5. Start Acquisition
            //https://www.alliedvision.com/fileadmin/content/documents/products/cameras/various/appnote/Developer_Guide_for_Allied_Vision_Cameras.pdf
            // p.57 PDF
            FeatureCollection FEATURES = Camera.Features;
            // A failure to set Continuous mode is only traced, and acquisition still starts in
            // whatever mode the device holds.
            Feature f = FEATURES["AcquisitionMode"];
            try
            {
                f.EnumValue = "Continuous";
            }
            catch (VimbaException ex)
            {
                Trace.WriteLine(ex.Message);
                Trace.WriteLine(ex.StackTrace);
            }

            //Start driver capture first
            StartCapture();

            //---------------------------------------------

            f = FEATURES["AcquisitionStart"];
            // The device-side start command is sent only after StartCapture has queued the host
            // buffers. An exception from StartCapture or from this command leaves the method
            // without setting IsAcquiring.
            f.RunCommand();
            Trace.WriteLine("ACQUISITION STARTED");
            this.IsAcquiring = true;

            return this.IsAcquiring;
        }

        public override async Task<bool> StopAcquisitionAsync()
        {
            try
            {
                // Removal uses a new delegate for the same method and instance. C# event removal
                // matches such delegates, so the handler attached in Initialize is removed.
                Camera.OnFrameReceived -= new Camera.OnFrameReceivedHandler(Camera_OnFrameReceived);
                // stop acq
                Camera.Features["AcquisitionStop"].RunCommand();
                // The stream is shut down in this order: stop command, end capture, flush, revoke.
                // The device is then closed on a thread-pool thread.
                Camera.EndCapture();
                Camera.FlushQueue();
                Camera.RevokeAllFrames();

                // close camera if posible
                await Task.Run((Action)(() => this.TryCloseVimbaCamera()));

                // IsAcquiring becomes false only when every step succeeded. A VimbaException keeps
                // it true, and the method returns false. A NullReferenceException, for example
                // when Camera is null, leaves IsAcquiring as it was.
                this.IsAcquiring = false;
            }
            catch (VimbaException ex)
            {
                Trace.WriteLine(ex.Message);
                Trace.WriteLine(ex.StackTrace);
                this.IsAcquiring = true;
            }
            catch (NullReferenceException ex) { Trace.WriteLine(ex.Message); Trace.WriteLine(ex.StackTrace); }
            return !this.IsAcquiring;
        }

        public override CameraFrame GetLastFrame(long lastFrameId)
        {
            // lastFrameId is not used. The loop returns on its first pass, so the method hands
            // back the next frame FrameQueue yields, or null when the queue is empty; later frames
            // stay queued for following calls.
            while (this.FrameQueue.TryDequeue(out CameraFrame frame))
            {
                try
                {
                    // Statistics are computed on the caller's thread at dequeue time, not in the
                    // frame callback. A failure is traced, and the frame is still returned with
                    // whatever fields were set before the error.
                    frame.Histogram = CameraUtils.Get8BitHistogram(frame.Data);

                    CameraUtils.GetStatistics(out uint rMin, out uint rMax, out uint pMin, out uint pMax, out uint sum, out double mean, frame.Histogram);

                    frame.RangeMin = (int)rMin;
                    frame.RangeMax = (int)rMax;
                    frame.PixelValueMin = (int)pMin;
                    frame.PixelValueMax = (int)pMax;
                    frame.PixelValueMean = mean;
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Error calculating histogram: " + e.Message);
                    Trace.WriteLine(e.StackTrace);
                }

                return frame;
            }

            return null;
        }

        public override bool SetExposure(double exposure)
        {
            if (Camera == null)
            {
                return false;
            }

            // The double is narrowed to float for the feature. The value is then read back, so
            // Exposure reflects the device value rather than the request.
            Camera.Features["ExposureTime"].FloatValue = (float)exposure;
            // update value to runtime read
            this.GetExposure();
            return true;
        }

        public override bool SetAutoExposure(bool turnOn)
        {
            try
            {
                // Only the modes Continuous and Off are written. IsExposureAuto changes only after
                // the device has accepted the write; on failure the method returns false.
                Camera.Features["ExposureAuto"].EnumValue = turnOn ? "Continuous" : "Off";
                this.IsExposureAuto = turnOn;

                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                Trace.WriteLine(ex.StackTrace);
                return false;
            }
        }

        private void GetExposure()
        {
            this.Exposure = Camera.Features["ExposureTime"].FloatValue;
        }

        private void GetGain()
        {
            this.Gain = Camera.Features["Gain"].FloatValue;
        }

        /// <summary>
        /// Requires an opened camera, because Camera is used here without a null check. Gain is
        /// read back the same way as exposure.
        /// </summary>
        public override bool SetGain(double gain)
        {
            Camera.Features["Gain"].FloatValue = (float)gain;
            this.GetGain();
            return true;
        }

        /// <summary>
        /// Follows the same pattern as SetAutoExposure, for GainAuto. A failed write returns false
        /// and leaves IsGainAuto unchanged.
        /// </summary>
        public override bool SetAutoGain(bool turnOn)
        {
            try
            {
                Camera.Features["GainAuto"].EnumValue = turnOn ? "Continuous" : "Off";
                this.IsGainAuto = turnOn;

                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                Trace.WriteLine(ex.StackTrace);
                return false;
            }
        }


        /// <summary>
        /// Set loaded camera's horizontal and vertical pixel binning
        /// </summary>
        /// <param name="binning"></param>
        /// <returns></returns>
        private bool _SetPixelBinning(int binning)
        {
            // A binning value outside 1 to 8, a missing camera or a camera marked as not
            // supporting binning returns false without touching the device. Otherwise the method
            // returns true even when a write failed, and PixelBinning is updated only on success.
            if (Camera == null || Camera.Features == null || !this.IsBinningSupported || binning < 1 || binning > 8)
            {
                return false;
            }

            bool failed = false;
            try
            {
                // Horizontal and vertical binning get the same value, matching ReadSensorSizes,
                // which forces the two to be equal.
                Camera.Features["BinningHorizontal"].IntValue = binning;
                Camera.Features["BinningVertical"].IntValue = binning;
                Camera.Features["BinningVerticalMode"].EnumValue = "Average"; // Available binning vertical modes: Sum, Average
            }
            catch (VimbaException ex)
            {
                failed = true;
                Trace.WriteLine("Failed setting camera binning: " + ex.Message);
            }

            if (!failed)
            {
                this.PixelBinning = binning;
            }


            // Populate rest of properties - offsets, width, height, etc.

            // ROI has to be reset after changing binning
            this.ReadSensorSizes();
            // RoiSettings is rebuilt from the device after the sizes are read, so it matches the
            // format produced by the new binning.
            this.ReadInitialROI();

            return true;
        }

        public override bool SetPixelBinning(int binning)
        {
            // The result of _SetPixelBinning is discarded, and this method always returns true.
            this.StopAcquisitionForAction(() =>
            {
                this._SetPixelBinning(binning);
            });

            return true;
        }

        private void ReadSensorSizes()
        {
            if (Camera == null || Camera.Features == null)
            {
                return;
            }

            try
            {
                // When the two binning values differ, vertical is forced to the horizontal value
                // and PixelBinning follows horizontal. For example, 2 and 4 become 2 and 2.
                var temp_binning_h = Camera.Features["BinningHorizontal"].IntValue;
                var temp_binning_v = Camera.Features["BinningVertical"].IntValue;
                if (temp_binning_h != temp_binning_v)
                {
                    // set to the same value to avoid call exception
                    Camera.Features["BinningVertical"].IntValue = temp_binning_h;
                }
                this.PixelBinning = (int)temp_binning_h;

            }
            catch (VimbaException ex)
            {
                Trace.WriteLine("Failed setting camera binning: " + ex.Message);
            }

            // These reads sit outside the try block, so a VimbaException here propagates to the
            // caller, for example to the handler in Initialize.
            this.MaxWidth = (int)this.Camera.Features["WidthMax"].IntValue;
            this.MaxHeight = (int)this.Camera.Features["HeightMax"].IntValue;

            this.Width = (int)this.Camera.Features["Width"].IntValue;
            this.Height = (int)this.Camera.Features["Height"].IntValue;

            // Sensor size is calculated from number of pixels and pixel size
            this.SensorHeight = this.PixelBinning * this.PixelSize * this.Height;
            // Each sensor extent is binning times PixelSize times pixel count: binning 2,
            // PixelSize 3.45 and Width 1000 give SensorWidth 6900.
            this.SensorWidth = this.PixelBinning * this.PixelSize * this.Width;
        }

        public string ExternalTriggerSource
        {
            // The fixed input line used when the external trigger is turned on.
            get => "Line0";
        }

        private void ExternalTriggerSettingAction(bool turnOn)
        {
            if (Camera == null || Camera.Features == null)
            {
                return;
            }

            // For now setup only on Line0
            try
            {
                // FrameStart is selected first, so TriggerSource and TriggerMode apply to the
                // frame-start trigger. Turning the trigger off sets the source to Software and the
                // mode to Off. IsExternalTriggerEnabled changes only when all three writes
                // succeed.
                if (turnOn)
                {
                    Camera.Features["TriggerSelector"].EnumValue = "FrameStart";

                    Camera.Features["TriggerSource"].EnumValue = this.ExternalTriggerSource;

                    Camera.Features["TriggerMode"].EnumValue = "On";
                }
                else
                {
                    Camera.Features["TriggerSelector"].EnumValue = "FrameStart";

                    Camera.Features["TriggerSource"].EnumValue = "Software";
                    Camera.Features["TriggerMode"].EnumValue = "Off";
                }

                this.IsExternalTriggerEnabled = turnOn;
            }
            catch (VimbaException ex)
            {
                Trace.WriteLine(ex.Message);
            }
        }

        public override bool SetExternalTrigger(bool turnOn)
        {
            // The trigger change goes through StopAcquisitionForAction, and true is returned
            // whatever the outcome.
            StopAcquisitionForAction(() =>
            {
                ExternalTriggerSettingAction(turnOn);
            });

            return true;
        }



        // ------------------- NOT SUPPORTED ----------------

        public override Task<bool> PauseAcquisitionAsync()
        {
            this.IsPaused = true;
            throw new NotSupportedException();
        }

        public override Task<bool> ResumeAcquisitionAsync()
        {
            this.IsPaused = false;
            throw new NotSupportedException();
        }

        #region IDisposable Members

        public void Dispose()
        {
            base.Dispose();
        }


        private void StopAcquisitionForAction(Action action)
        {
            try
            {
                // The running state is captured before the stop, so the completion callback
                // restarts a stream only if it was running. IsAcquiring itself is never changed by
                // this method.
                bool wasAcquiring = this.IsAcquiring;
                FeatureCollection features = Camera.Features;
                Feature AcqStop = features["AcquisitionStop"];
                // The stop command is sent even when nothing is acquiring. EndCapture errors are
                // traced and ignored, so the action still runs.
                AcqStop.RunCommand();

                try
                {
                    Camera.EndCapture();
                }
                catch (VimbaException)
                {
                    Trace.WriteLine("already capturing");
                }

                // Blocks the calling thread for two seconds before the action is started.
                Task.Delay(2000).Wait();

                // The action runs on a thread-pool thread through the delegate's BeginInvoke and
                // this method returns before it finishes, so callers such as SetPixelBinning and
                // SetExternalTrigger report true before the setting is applied or capture
                // restarts. When acquisition was running, the completion callback restarts capture
                // whether or not the action threw.
                action.BeginInvoke(
                    (obj) =>
                {
                    if (!wasAcquiring)
                    {
                        return;
                    }

                    // The restart repeats the order used by StartAcquisitionAsync: new buffers,
                    // then Continuous mode, then the start command. Each step has its own handler,
                    // so a failure is traced and the next step is still tried.
                    try
                    {
                        StartCapture();
                    }
                    catch (VimbaException ex)
                    {
                        Trace.WriteLine(ex.Message);
                        Trace.WriteLine(ex.StackTrace);
                    }


                    try
                    {
                        AcqStop = features["AcquisitionMode"];
                        AcqStop.EnumValue = "Continuous";
                    }
                    catch (VimbaException ex)
                    {
                        Trace.WriteLine(ex.Message);
                        Trace.WriteLine(ex.StackTrace);
                    }


                    try
                    {
                        AcqStop = features["AcquisitionStart"];
                        AcqStop.RunCommand();
                    }
                    catch (VimbaException ex)
                    {
                        Trace.WriteLine(ex.Message);
                        Trace.WriteLine(ex.StackTrace);
                    }


                }, null);
            }
            catch (VimbaException ex)
            {
                // Errors raised before the action is scheduled, such as a null Camera, are only
                // traced, and in that case the action never runs.
                Trace.WriteLine(ex.Message);
                Trace.WriteLine(ex.StackTrace);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                Trace.WriteLine(ex.StackTrace);
            }
        }

        #endregion

        private bool IsOpened { get; set; }
        /// <summary>
        /// Closes a handle only when it is marked open. Returns true once the camera counts as
        /// closed, including when it was never opened; if Close throws, IsOpened stays true.
        /// </summary>
        private bool TryCloseVimbaCamera()
        {
            if (this.IsOpened)
            {
                Camera.Close();
                this.IsOpened = false;
            }
            return !this.IsOpened;
        }

        // ----------------- Acq handling ------------------

        // Is called on new camera frame
        // This is the point where user's image handling routines should be called
        // frame: Camera's image buffer
        private void Camera_OnFrameReceived(Frame frame)
        {
            try
            {
                // Only complete frames are queued. Incomplete frames are dropped, and any
                // exception while queuing is swallowed, so in both cases the buffer is still
                // requeued at the end.
                if (frame.ReceiveStatus == VmbFrameStatusType.VmbFrameStatusComplete)
                {
                    // The buffer is cloned because the same Frame goes back to the driver at the
                    // end of this method and can be refilled. The timestamp is cast to long before
                    // it is multiplied by 1000.
                    this.QueueCameraFrame(new CameraFrame()
                    {
                        Data = frame.Buffer.Clone() as byte[],
                        FrameId = (long)frame.FrameID,
                        TimeStamp = (long)frame.Timestamp * 1000L,
                        IsComplete = true
                    });
                }
            }
            catch
            {

            }


            // update exposure or gain tracking.
            if (this.IsExposureAuto)
            {
                // In auto mode the device changes exposure and gain itself, so the values are
                // re-read on every received frame.
                this.GetExposure();
            }

            if (this.IsGainAuto)
            {
                this.GetGain();
            }

            // make new buffer available to capture
            Camera.QueueFrame(frame);
        }



        // Set defaults based on Matlab implement
        private void SetupImageCorrection()
        {
            try
            {
                // Frame-rate limiting is turned off before the corrections. Any VimbaException
                // ends the whole block, so a failure here also skips the correction and
                // noise-suppression settings.
                Camera.Features["AcquisitionFrameRateEnable"].BoolValue = false;

                Feature f = Camera.Features["CorrectionSelector"];
                // Corrections are changed only when CorrectionSelector is writable. Each
                // CorrectionMode write applies to the correction selected just before it, so the
                // selector must always be set first.
                if (f != null && f.IsWritable())
                {
                    // Avoid Corrections/Noise Reduction warning
                    //Fixed_Pattern_Noise_Correction
                    f.EnumValue = "FixedPatternNoiseCorrection";
                    Camera.Features["CorrectionMode"].EnumValue = "On"; // Available modes: Off, On

                    f.EnumValue = "DefectPixelCorrection";
                    Camera.Features["CorrectionMode"].EnumValue = "On";

                    // Available correction sets: User Set Sony IMX174LLJ-C, Preset by Allied Vision for industrial environments
                    Camera.Features["CorrectionSet"].EnumValue = "Preset";
                }


                // Noise suppression is set whether or not the correction features were writable.
                f = Camera.Features["AdaptiveNoiseSuppressionFactor"];
                f.FloatValue = 2.0;
            }
            catch (VimbaException ex)
            {
                Trace.WriteLine(ex.Message);
                Trace.WriteLine(ex.StackTrace);
            }
        }

        // These methods have extra size and increment checks that are not present
        // in AVT Alvium sample, witch will alter value if doesnt fit to camera.
        private bool SetCustomImageOffsets(ref int offsetX, ref int offsetY)
        {
            // Each offset is rounded down to a multiple of the feature's increment and written
            // back through ref, so 203 with increment 8 becomes 200. If OffsetX is not writable,
            // false is returned without touching OffsetY; any exception also returns false.
            try
            {
                if (Camera.Features["OffsetX"] != null && Camera.Features["OffsetX"].IsWritable())
                {
                    offsetX = offsetX - (offsetX % (int)Camera.Features["OffsetX"].IntIncrement);
                    Camera.Features["OffsetX"].IntValue = offsetX;
                    Console.WriteLine("Offset X set to {0}...", offsetX);
                }
                else
                {
                    Console.WriteLine("Offset X not available...");
                    return false;
                }

                if (Camera.Features["OffsetY"] != null && Camera.Features["OffsetY"].IsWritable())
                {
                    offsetY = offsetY - (offsetY % (int)Camera.Features["OffsetY"].IntIncrement);
                    Camera.Features["OffsetY"].IntValue = offsetY;
                    Console.WriteLine("Offset Y set to {0}...", offsetY);
                }
                else
                {
                    Console.WriteLine("Offset Y not available...");
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                Console.WriteLine("Error: {0}", exception.Message);
                return false;
            }
        }


        private bool SetCustomImageWidthAndHeight(ref int width, ref int height)
        {
            try
            {
                // Sizes use the same rounding, so width 1021 with increment 4 becomes 1020. Height
                // is not attempted when Width is unavailable.
                if (Camera.Features["Width"] != null && Camera.Features["Width"].IsWritable())
                {
                    width = width - (width % (int)Camera.Features["Width"].IntIncrement);
                    Camera.Features["Width"].IntValue = width;
                    Console.WriteLine("Width set to {0}...", width);
                }
                else
                {
                    Console.WriteLine("Width not available...");
                    return false;
                }

                if (Camera.Features["Height"] != null && Camera.Features["Height"].IsWritable())
                {
                    height = height - (height % (int)Camera.Features["Height"].IntIncrement);
                    Camera.Features["Height"].IntValue = height;
                    Console.WriteLine("Height set to {0}...", height);
                }
                else
                {
                    Console.WriteLine("Height not available...");
                    return false;

                }
                return true;
            }
            catch (Exception exception)
            {
                Console.WriteLine("Error: {0}", exception.Message);
                return false;
            }
        }

        private bool SetCustomImageFormat(ref int width, ref int height, ref int offsetX, ref int offsetY)
        {
            // The order keeps size plus offset from passing the sensor edge in between writes. The
            // test uses the current Width with the new offset: with MaxWidth 2000 and Width 2000,
            // offset 200 gives 2200, so the size (say 800) is written first and the offset after;
            // with Width 800 the sum is 1000 and the offset goes first. Both setters always run,
            // and the result is true only when both succeeded.
            if (Width + offsetX > MaxWidth || Height + offsetY > MaxHeight)
            {
                bool status1 = SetCustomImageWidthAndHeight(ref width, ref height);
                bool status2 = SetCustomImageOffsets(ref offsetX, ref offsetY);

                return status1 && status2;
                // this order of setting width/height and offset should be able to achieve any possible ROI size and location within camera's dimensions.
            }

            bool status3 = SetCustomImageOffsets(ref offsetX, ref offsetY);
            bool status4 = SetCustomImageWidthAndHeight(ref width, ref height);
            return status3 && status4;
        }

        public override void SetRoi()
        {
            // The action sleeps another two seconds on the worker thread, on top of the wait in
            // StopAcquisitionForAction, before RoiSettings is written to the device.
            StopAcquisitionForAction(() =>
            {

                System.Threading.Thread.Sleep(2000);
                this.SetROIFromSettings(this.RoiSettings);
            });
        }

        private void SetROIFromSettings(RoiSettings roiSettings)
        {
            // The base handling runs first. The ROI corners then become a size and an offset:
            // StartX 100 with EndX 900 gives width 800 at offset 100.
            base.SetRoi();

            // Partially copied from cameracontrol
            // Convert ROI coordinates to size - offset
            int w = (int)(roiSettings.EndX - roiSettings.StartX);
            int h = (int)(roiSettings.EndY - roiSettings.StartY);
            int offsetx = (int)roiSettings.StartX;
            int offsety = (int)roiSettings.StartY;

            // SetResolution will change resolution
            // SetOffsets will change offset, resolution return image size from offeset till end (clipped smaller)
            // One has to ensure, resolution with offset does not end outside current scope.
            // It can be accacomplished  by changing offset of exisitng resolution settings

            if (this.SetCustomImageFormat(ref w, ref h, ref offsetx, ref offsety))
            {
                // The properties are updated only when every device write succeeded, and they take
                // the rounded values written back through ref.
                this.Width = w;
                this.Height = h;
                this.SensorWidth = w * this.PixelSize;
                this.SensorHeight = h * this.PixelSize;
                this.OffsetX = offsetx;
                this.OffsetY = offsety;
            }
        }

        private void ReadInitialROI()
        {
            // Unreadable offsets count as 0, and unreadable sizes keep the current Width and
            // Height. The ROI is stored as corners, so offset 16 with width 640 gives StartX 16
            // and EndX 656. Nothing changes when no camera is open.
            if (Camera != null)
            {
                long ox = Camera.Features["OffsetX"].IsReadable() ? Camera.Features["OffsetX"].IntValue : 0;
                long w = Camera.Features["Width"].IsReadable() ? Camera.Features["Width"].IntValue : this.Width;

                long oy = Camera.Features["OffsetY"].IsReadable() ? Camera.Features["OffsetY"].IntValue : 0;

                long h = Camera.Features["Height"].IsReadable() ? Camera.Features["Height"].IntValue : this.Height;

                this.RoiSettings.EndX = ox + w;
                this.RoiSettings.StartX = ox;

                this.RoiSettings.EndY = oy + h;
                this.RoiSettings.StartY = oy;
            }
        }

        public override void ResetRoiRange()
        {
            // The base reset runs first. SetRoi then applies RoiSettings to the device through
            // StopAcquisitionForAction.
            base.ResetRoiRange();
            this.SetRoi();
        }
    }
    // @endcond
}
