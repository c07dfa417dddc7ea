/*
 * Wraps a Spinnaker SDK camera behind the shared CameraBase and IBasicCamera contract, covering
 * discovery, initialization, a continuous grab loop, and exposure, gain, trigger and flip
 * settings. One static ManagedSystem is created lazily by GetCameraList and shared by every
 * instance. GetCameraInfoList turns it into descriptors whose CameraObject is handed to
 * Initialize. Initialize must succeed before the setters or StartAcquisition do anything, because
 * they rely on cam and on the IsConnected flag it sets last. StartAcquisition grabs frames on a
 * pool thread into LastFrame and awaits a caller callback per frame, until DeInitCurrentCamera or
 * Dispose clears ContinueAcquisition. A named mutex built from the device ID marks the camera as
 * in use, so any listing that probes that name reports it locked.
 */
using SharedCamera;
using PostSharp.Patterns.Model;
using PropertyChanged;
using SpinnakerNET;
using SpinnakerNET.GenApi;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;
namespace EvmeVia.Hardware.Valvobex
{
    /// <summary>
    /// Descriptor produced by GetCameraInfoList; CameraObject holds the IManagedCamera that
    /// Initialize(object) casts back, and IsLocked is a snapshot taken when the list was built, not
    /// kept up to date.
    /// </summary>
    [NotifyPropertyChanged]
    [AddINotifyPropertyChangedInterface]
    public class SpinnakerCameraInfo : ICameraInfo
    {
        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public object CameraObject { get; set; }
        public string Vendor => CameraVendorsEnum.Valvobex.ToString();
        public bool IsLocked { get; set; }
        public bool IsVirtual { get; set; }
    }

    public partial class SpinnakerCamera : CameraBase, IDisposable, IBasicCamera
    {
        /// <summary>
        /// Mutex name, "lock" plus the device ID, the same string that IsLocked(string) probes for.
        /// </summary>
        private string lockToken;
        /// <summary>
        /// Null until the first Lock; Unlock closes it.
        /// </summary>
        private Mutex mutex;

        /// <summary>
        /// Current frame buffer, replaced on every loop pass and read by
        /// ConvertRawImageToCameraFrame, the statistics step and the status check.
        /// </summary>
        public ManagedImage RawImage;
        /// <summary>
        /// Shared by all instances: created in GetCameraList and disposed and nulled when
        /// enumeration fails, when the parameterless Initialize finds no camera, or when any
        /// instance is disposed.
        /// </summary>
        private static ManagedSystem system;
        public IManagedCamera cam;
        private IList<IManagedCamera> camList;
        private bool disposed = false;
        /// <summary>
        /// Reused for every frame: filled by RawImage.CalculateStatistics and read back by
        /// UpdateStatistics.
        /// </summary>
        private ManagedImageStatistics rawImageStats = new ManagedImageStatistics();

        /// <summary>
        /// False when no camera is initialized; otherwise true while any handle to this camera's
        /// mutex name is open, including the one this instance holds after Lock.
        /// </summary>
        public bool IsLocked()
        {
            if (cam == null) return false;
            return IsLocked(cam.DeviceID.ToString());
        }

        /// <summary>
        /// Opens and immediately closes an existing handle, so the probe itself never keeps the
        /// name alive.
        /// </summary>
        private static bool IsLocked(string deviceId)
        {
            Mutex isLocked;
            if (Mutex.TryOpenExisting("lock" + deviceId, out isLocked))
            { isLocked.Close(); return true; }

            return false;
        }

        /// <summary>
        /// Needs cam to be initialized. Creates or opens the named mutex asking for initial
        /// ownership, then waits with a zero timeout and ignores the result, so Lock never blocks
        /// and reports nothing.
        /// </summary>
        public void Lock()
        {
            lockToken = "lock" + cam.DeviceID.ToString();
            mutex = new Mutex(true, lockToken);
            mutex.WaitOne(TimeSpan.Zero, true);
        }

        /// <summary>
        /// Closing the handle is what lets IsLocked return false again once no other handle to the
        /// name remains.
        /// </summary>
        public void Unlock()
        {
            mutex?.Close();
        }
        /// <summary>
        /// A null image gives a default CameraFrame; otherwise the completeness flag, pixel data,
        /// frame ID and timestamp of the current frame are copied, with the unsigned ID and
        /// timestamp cast to long.
        /// </summary>
        private CameraFrame ConvertRawImageToCameraFrame(ManagedImage image)
        {
            if (image == null) return new CameraFrame();

            return new CameraFrame()
            {
                IsComplete = !RawImage.IsIncomplete,
                Data = RawImage.ManagedData,
                FrameId = (long)RawImage.FrameID,
                TimeStamp = (long)RawImage.TimeStamp,
            };
        }

        /// <summary>
        /// The loop runs inside Task.Run and is awaited, so the returned task ends only when
        /// acquisition stops; afterCapture is awaited per frame, so a slow callback slows the grab
        /// rate. Exceptions the inner handlers do not catch, such as a non-Spinnaker exception from
        /// afterCapture, end the loop and reach the outer catches.
        /// </summary>
        public async Task StartAcquisition(Func<Task> afterCapture)
        {
            IsAcquiring = true;
            ContinueAcquisition = true;
            Trace.WriteLine("Acquisition started");
            try
            {
                await Task.Run(async () =>
                {
                    // Only when the camera is not yet streaming does it take the lock, start
                    // streaming and publish one frame to LastFrame; if it is already streaming,
                    // LastFrame keeps whatever it held.
                    if (!cam.IsStreaming())
                    {
                        Lock();
                        cam.BeginAcquisition();

                        IManagedImage grabbed = cam?.GetNextImage();
                        RawImage = new ManagedImage(grabbed);
                        // The grabbed buffer is released once it is wrapped in a new ManagedImage,
                        // and the frame is built from that wrapper.
                        grabbed?.Release();
                        LastFrame = ConvertRawImageToCameraFrame(RawImage);
                    }

                    // 256 bins, one per 8-bit value of the Mono8 format chosen in
                    // ConfigureCustomImageSettings; stays all zero unless UpdateStatistics
                    // replaces it.
                    LastFrame.Histogram = new int[256];

                    // The flag is checked once per pass, so a stop request takes effect only after
                    // the current GetNextImage call returns.
                    while (ContinueAcquisition)
                    {
                        try
                        {
                            RawImage = cam.GetNextImage() as ManagedImage;
                            LastFrame = ConvertRawImageToCameraFrame(RawImage);
                        }
                        catch (SpinnakerNET.SpinnakerException x)
                        {
                            Trace.WriteLine("Get frame Exception: " + x.Message);
                            // A return here leaves only the lambda, so the code after Task.Run
                            // still runs and calls Unlock; if the camera is still listed, the pass
                            // is skipped and grabbing retries.
                            if (!CheckIfCameraIsStillConnected()) return;
                            continue;
                        }

                        // CalculateStatistics comes from CameraBase; when it is off, LastFrame
                        // keeps the zeroed histogram.
                        if (CalculateStatistics)
                        {
                            try
                            {
                                RawImage?.CalculateStatistics(rawImageStats);
                            }
                            catch (SpinnakerNET.SpinnakerException)
                            {
                                if (!CheckIfCameraIsStillConnected()) return;
                                // Skipping here also skips the callback and the Release for this
                                // frame.
                                continue;
                            }
                            catch (Exception x)
                            {
                                // Other errors are only logged, and UpdateStatistics still runs on
                                // whatever rawImageStats last held.
                                Trace.WriteLine("Calculate statistics exception: " + x.Message);
                            }

                            UpdateStatistics();
                        }

                        try
                        {
                            // Only error-free or data-incomplete frames reach the callback; any
                            // other status is released without one.
                            if (RawImage.ImageStatus == ImageStatus.IMAGE_NO_ERROR ||
                                RawImage.ImageStatus == ImageStatus.IMAGE_DATA_INCOMPLETE)
                            {
                                // Re-checked so a stop requested during grabbing or statistics
                                // does not trigger another callback.
                                if (ContinueAcquisition)
                                {
                                    await afterCapture();
                                }
                            }
                            // Reached whether or not the callback ran, but skipped if the callback
                            // throws.
                            RawImage?.Release();
                        }
                        catch (SpinnakerNET.SpinnakerException x)
                        {
                            Trace.WriteLine("Failed to perform after capture task: " + x.Message);
                            if (!CheckIfCameraIsStillConnected()) return;
                        }

                        // Pause hook: streaming stops, the command runs while the camera is idle,
                        // and the finally block clears the command, restarts streaming and grabs
                        // one frame into RawImage. Because finally runs even on the continue, the
                        // command runs at most once even when it throws.
                        if (AcquisitionPausedCommand != null)
                        {
                            try
                            {
                                cam.EndAcquisition();
                                AcquisitionPausedCommand?.Invoke();
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                            finally
                            {
                                AcquisitionPausedCommand = null;
                                cam?.BeginAcquisition();
                                IManagedImage grabbed = cam?.GetNextImage();
                                RawImage = new ManagedImage(grabbed);
                                grabbed?.Release();
                            }
                        }
                    }

                    // After the loop, streaming stops; if that fails and the camera is gone,
                    // CheckIfCameraIsStillConnected has already cleared IsAcquiring.
                    try
                    {
                        cam?.EndAcquisition();
                    }
                    catch (SpinnakerNET.SpinnakerException x)
                    {
                        Trace.WriteLine("Continuous acquisition stopped with exception: " + x.Message);
                        if (!CheckIfCameraIsStillConnected()) return;
                    }

                    IsAcquiring = false;
                });
                IsAcquiring = false;
            }
            catch (SpinnakerNET.SpinnakerException x)
            {
                IsAcquiring = false;
                Trace.WriteLine("Continuous acquisition .SpinnakerException: " + x.Message);
                if (!CheckIfCameraIsStillConnected()) return;
            }
            catch (Exception x)
            {
                IsAcquiring = false;
                Trace.WriteLine("Continuous acquisition exception: " + x.Message);
                if (!CheckIfCameraIsStillConnected()) return;
            }

            Unlock();
        }

        /// <summary>
        /// Re-enumerates every camera and looks for this one's serial with an exact, case-sensitive
        /// string match. Any exception, including one from reading the serial of a removed device,
        /// also counts as disconnected. Either way it clears IsAcquiring and IsConnected and
        /// unlocks before returning false.
        /// </summary>
        private bool CheckIfCameraIsStillConnected()
        {
            try
            {
                if (!GetCameraInfoList().Select(ix => ix.SerialNumber).Contains(cam.DeviceSerialNumber.ToString()))
                {
                    Trace.WriteLine("Camera was disconnected");
                    IsAcquiring = false;
                    IsConnected = false;
                    Unlock();
                    return false;
                }
            }
            catch (Exception)
            {
                Trace.WriteLine("Camera was disconnected");
                IsAcquiring = false;
                IsConnected = false;
                Unlock();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Asks only for the grey channel and copies its range, min, max and mean pixel values and
        /// 256-bin histogram into the current LastFrame. The unsigned values are cast to int.
        /// </summary>
        private void UpdateStatistics()
        {
            rawImageStats.EnableGreyOnly();
            UInt32 min, max, minPixVal, maxPixVal, numPix;
            min = max = minPixVal = maxPixVal = numPix = 0;
            float mean = 0;
            Int32[] histogram = new int[256];
            rawImageStats.GetStatistics(StatisticsChannel.StatisticsChannel_Grey, ref min, ref max,
                ref minPixVal, ref maxPixVal, ref numPix, ref mean, histogram);

            LastFrame.RangeMin = (int)min;
            LastFrame.RangeMax = (int)max;
            LastFrame.PixelValueMin = (int)minPixVal;
            LastFrame.PixelValueMax = (int)maxPixVal;
            LastFrame.PixelValueMean = mean;
            LastFrame.Histogram = histogram;
        }

        /// <summary>
        /// Creates the shared system on first use and logs the library version once. On any failure
        /// it disposes and nulls the system so the next call starts over, and returns an empty list
        /// instead of throwing.
        /// </summary>
        public static List<IManagedCamera> GetCameraList()
        {
            try
            {
                if (system == null)
                {
                    system = new ManagedSystem();
                    LibraryVersion spinVersion = system.GetLibraryVersion();
                    Trace.WriteLine(string.Format("Spinnaker library version: {0}.{1}.{2}.{3}", spinVersion.major,
                        spinVersion.minor, spinVersion.type, spinVersion.build));
                }
                return system?.GetCameras();
            }
            catch (Exception)
            {
                Trace.WriteLine("Failed to retrieve Spinnaker camera list");
                system?.Dispose();
                system = null;
                return new List<IManagedCamera>();
            }
        }

        /// <summary>
        /// Reads the transport-layer DeviceInformation nodes, which the code reads before Init.
        /// Devices without a DeviceModelName node are skipped and a missing serial becomes an empty
        /// string. A missing DeviceID makes First() throw, which is not caught here.
        /// </summary>
        public static List<SpinnakerCameraInfo> GetCameraInfoList()
        {
            List<SpinnakerCameraInfo> listToReturn = new List<SpinnakerCameraInfo>();
            foreach (var device in GetCameraList())
            {
                var deviceInformation = device.GetTLDeviceNodeMap().GetNode<ICategory>("DeviceInformation").Children;
                var nameNode = deviceInformation.Where(ix => ix.Name == "DeviceModelName");
                var serialNode = deviceInformation.Where(ix => ix.Name == "DeviceSerialNumber");
                var deviceSerialNumber = serialNode.Count() == 0 ? "" : deviceInformation.Where(ix => ix.Name == "DeviceSerialNumber").First().ToString();
                var deviceId = deviceInformation.Where(ix => ix.Name == "DeviceID").First().ToString();

                if (nameNode.Count() != 0)
                {
                    listToReturn.Add(new SpinnakerCameraInfo()
                    {
                        Name = nameNode.First().ToString(),
                        SerialNumber = deviceSerialNumber,
                        CameraObject = device,
                        IsLocked = IsLocked(deviceId),
                    });


                }
            }
            return listToReturn;
        }

        /// <summary>
        /// Writes the enum name as text to the node, either Continuous or Off; it does nothing when
        /// no camera is connected.
        /// </summary>
        public void SetAutoExposure(bool status)
        {
            if (cam == null || IsConnected == false)
                return;
            if (status)
                cam.ExposureAuto.Value = ExposureAutoEnums.Continuous.ToString();
            else
                cam.ExposureAuto.Value = ExposureAutoEnums.Off.ToString();
        }

        /// <summary>
        /// Compares the node's text with the enum name; it is true only when TriggerMode reads On.
        /// </summary>
        public bool GetIsTriggerExternal()
        {
            if (cam == null || IsConnected == false)
                return false;
            return ((string)cam.TriggerMode.Value == TriggerModeEnums.On.ToString());
        }

        public bool GetIsExposureAuto()
        {
            if (cam == null || IsConnected == false)
                return false;
            return ((string)cam.ExposureAuto.Value == ExposureAutoEnums.Continuous.ToString());
        }

        /// <summary>
        /// Returns the ExposureTime node value unchanged, or 0 when nothing is connected.
        /// </summary>
        public double GetExposure()
        {
            if (cam == null || IsConnected == false)
                return 0;
            return cam.ExposureTime.Value;
        }

        /// <summary>
        /// Auto exposure is switched off and the mode set to Timed first, so the manual value is
        /// not overridden. Cameras without an ExposureAuto node ignore the call. When the SDK
        /// rejects the value with a message containing OutOfRangeException, the node's Max is
        /// written instead. Any other Spinnaker error is swallowed without a log.
        /// </summary>
        public void SetExposure(double exposure)
        {
            if (cam == null || IsConnected == false)
                return;
            if (cam?.ExposureAuto != null)
            {
                cam.ExposureAuto.Value = ExposureAutoEnums.Off.ToString();
                cam.ExposureMode.Value = ExposureModeEnums.Timed.ToString();

                try
                {
                    cam.ExposureTime.Value = exposure;
                }
                catch (SpinnakerException x)
                {
                    if (x.Message.Contains("OutOfRangeException"))
                    {
                        cam.ExposureTime.Value = cam.ExposureTime.Max;
                    }
                }


            }
        }
        public void SetAutoGain(bool status)
        {
            if (cam == null || IsConnected == false)
                return;
            if (status)
                cam.GainAuto.Value = GainAutoEnums.Continuous.ToString();
            else
                cam.GainAuto.Value = GainAutoEnums.Off.ToString();
        }

        /// <summary>
        /// 0 when nothing is connected.
        /// </summary>
        public double GetGain()
        {
            if (cam == null || IsConnected == false)
                return 0;
            return cam?.Gain.Value ?? 0;
        }

        /// <summary>
        /// Auto gain is disabled before the write. Any failure, including an out-of-range value, is
        /// only logged and leaves the gain unchanged; there is no clamping as in SetExposure.
        /// </summary>
        public void SetGain(double gain)
        {
            if (cam == null || IsConnected == false)
                return;

            try
            {
                cam.GainAuto.Value = GainAutoEnums.Off.ToString();
                cam.Gain.Value = gain;
            }
            catch (Exception x)
            {
                Trace.WriteLine("Failed to set gain to " + gain + " : " + x.Message);
            }


        }

        /// <summary>
        /// Toggles the current value, so two successful calls restore the original orientation;
        /// false means nothing is connected or the write failed.
        /// </summary>
        public bool TryReverseY()
        {
            if (cam == null || IsConnected == false)
                return false;

            try
            {
                cam.ReverseY.Value = !cam.ReverseY.Value;
                return true;
            }
            catch (Exception x)
            {
                Trace.WriteLine("ReverseY failed. " + x.Message);
                return false;
            }

        }

        public bool TryReverseX()
        {
            if (cam == null || IsConnected == false)
                return false;

            try
            {
                cam.ReverseX.Value = !cam.ReverseX.Value;
                return true;
            }
            catch (Exception x)
            {
                Trace.WriteLine("ReverseX failed. " + x.Message);
                return false;
            }

        }


        /// <summary>
        /// Configures the frame start to fire on a rising edge of Line0 with overlap off. The
        /// writes run in order, so a failure keeps the earlier ones and skips the rest.
        /// </summary>
        public void EnableHardwareTrigger()
        {
            if (cam == null || IsConnected == false)
                return;

            try
            {
                cam.TriggerMode.Value = TriggerModeEnums.On.ToString();
                cam.TriggerSource.Value = TriggerSourceEnums.Line0.ToString();
                cam.TriggerSelector.Value = TriggerSelectorEnums.FrameStart.ToString();

                cam.TriggerOverlap.Value = TriggerOverlapEnums.Off.ToString();
                cam.TriggerActivation.Value = TriggerActivationEnums.RisingEdge.ToString();
            }
            catch (Exception x)
            {
                Trace.WriteLine("Failed setting hardware trigger: " + x.Message);
            }

        }


        /// <summary>
        /// Only TriggerMode is turned off; source, selector and activation keep their values until
        /// the next EnableHardwareTrigger.
        /// </summary>
        public void DisableHardwareTrigger()
        {
            if (cam == null || IsConnected == false)
                return;
            try
            {
                cam.TriggerMode.Value = TriggerModeEnums.Off.ToString();
            }
            catch (Exception x)
            {
                Trace.WriteLine("Disable hardware trigger failed: " + x.Message);
            }
        }

        /// <summary>
        /// Caches the gain and exposure limits into CameraBase; on failure the earlier values stay.
        /// </summary>
        private void DetermineRanges()
        {
            try
            {
                MaxGain = cam.Gain.Max;
                MinGain = cam.Gain.Min;

                MaxExposure = cam.ExposureTime.Max;
                MinExposure = cam.ExposureTime.Min;

            }
            catch (Exception x)
            {
                Trace.WriteLine("Failed to determine exposure / gain ranges:" + x.Message);
            }

        }

        /// <summary>
        /// Matches the serial without regard to case; an unknown serial returns silently and leaves
        /// cam and IsConnected as they were.
        /// </summary>
        public void Initialize(string serialNumber)
        {

            var cameraToConnect = from c in GetCameraInfoList() where c.SerialNumber.ToString().ToLower() == serialNumber.ToLower() select c;
            var camInfo = cameraToConnect.Any() ? cameraToConnect.First() : null;
            if (camInfo == null)
                return;
            Initialize(camInfo.CameraObject);
        }


        /// <summary>
        /// Connects to the first enumerated camera. With none found, it also disposes the static
        /// system that other instances share.
        /// </summary>
        public void Initialize()
        {
            camList = GetCameraList();

            if (camList.Count == 0)
            {
                camList?.Clear();
                system?.Dispose();
                system = null;
                return;
            }

            Initialize((object)camList.First());
        }

        /// <summary>
        /// A non-camera argument leaves cam null and returns. Setup runs as Init, info log,
        /// continuous mode, image settings, ranges, sensor size and identity; IsConnected is set
        /// last, so the guarded setters stay inert until all of it ran. Only Spinnaker exceptions
        /// are caught here.
        /// </summary>
        public void Initialize(object cameraObject)
        {
            cam = cameraObject as IManagedCamera;
            if (cam == null)
                return;

            try
            {
                cam.Init();
                PrintDeviceInfo(cam);
                if (cam.AcquisitionMode.IsWritable)
                    cam.AcquisitionMode.Value = AcquisitionModeEnums.Continuous.ToString();
                if (ConfigureCustomImageSettings(cam) != 0)
                    Trace.WriteLine("Image settings were only partly applied");
                DetermineRanges();
                DetermineSensorSize(cam.DeviceModelName.ToString());
                SerialNumber = cam.DeviceSerialNumber.ToString();
                Vendor = CameraVendorsEnum.Valvobex.ToString();
                IsConnected = true;
            }
            catch (SpinnakerException x)
            {
                Trace.WriteLine("Failed to initialize camera: " + x.Message);
                IsConnected = false;
            }
        }

        /// <summary>
        /// Signals the loop to stop and polls IsAcquiring at most 200 times, sleeping 10 ms each,
        /// so it blocks the caller for about 2 s at most. It then deinitializes whether or not the
        /// loop has finished.
        /// </summary>
        public void DeInitCurrentCamera()
        {
            ContinueAcquisition = false;
            for (int i = 0; IsAcquiring && i < 200; i++)
            {
                Thread.Sleep(10);
            }

            Unlock();
            camList?.Clear();
            cam?.DeInit();
            IsConnected = false;
        }

        /// <summary>
        /// Sets Mono8, moves both offsets to their minimum and only then raises Width and Height to
        /// Max, so the maximums are read after the offsets change. Returns 0 when every node was
        /// written and -1 if any was unwritable or a Spinnaker error occurred. Other exceptions are
        /// logged and leave the result as it stood.
        /// </summary>
        private int ConfigureCustomImageSettings(IManagedCamera cam)
        {
            int result = 0;
            Trace.WriteLine("\n*** CONFIGURING CUSTOM IMAGE SETTINGS ***\n");
            try
            {
                if (cam.PixelFormat != null && cam.PixelFormat.IsWritable)
                {
                    cam.PixelFormat.Value = PixelFormatEnums.Mono8.ToString();
                    Trace.WriteLine("Pixel format set to " + cam.PixelFormat.DisplayName + " ... ");
                }
                else
                {
                    Trace.WriteLine("Height not available... " + cam.Height.Value);
                    result = -1;
                }
                if (cam.OffsetX != null && cam.OffsetX.IsWritable)
                {
                    cam.OffsetX.Value = cam.OffsetX.Min;
                    Trace.WriteLine($"Offset X set to {cam.OffsetX.Value}... ");
                }
                else
                {
                    Trace.WriteLine("Offset Y not available...");
                    result = -1;
                }
                if (cam.OffsetY != null && cam.OffsetY.IsWritable)
                {
                    cam.OffsetY.Value = cam.OffsetY.Min;
                    Trace.WriteLine($"Offset Y set to {cam.OffsetY.Value}...");
                }
                else
                {
                    Trace.WriteLine("Offset Y not available...");
                    result = -1;
                }
                if (cam.Width != null && cam.Width.IsWritable)
                {
                    cam.Width.Value = cam.Width.Max;
                    Trace.WriteLine($"Width set to {cam.Width.Value}...");
                }
                else
                {
                    Trace.WriteLine("Width not available...");
                    result = -1;
                }
                if (cam.Height != null && cam.Height.IsWritable)
                {
                    cam.Height.Value = cam.Height.Max;
                    Trace.WriteLine($"Height set to {cam.Height.Value}...");
                }
                else
                {
                    Trace.WriteLine("Height not available...");
                    result = -1;
                }


                // Caches the size the camera actually applied into CameraBase.
                Height = (int)cam.Height.Value;
                Width = (int)cam.Width.Value;
            }
            catch (SpinnakerNET.SpinnakerException ex)
            {
                Trace.WriteLine("Error: " + ex.Message);

                result = -1;
            }
            catch (Exception x)
            {
                Trace.WriteLine("Failed to determine parameters:" + x.Message);
            }
            return result;
        }

        /// <summary>
        /// Has no connection guard; a null cam or a rejected value is only logged. Binning, Width
        /// and Height in CameraBase are not updated.
        /// </summary>
        public void OverrideVerticalBinning(int value)
        {
            try
            {
                cam.BinningVertical.Value = value;
            }
            catch (Exception x)
            {
                Trace.WriteLine($"Failed to set vertical binning to {value}:" + x.Message);
            }

        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the name of the member that calls this.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Replaced for every grabbed frame; UpdateStatistics writes into whichever object is
        /// current.
        /// </summary>
        public CameraFrame LastFrame { get; set; } = new CameraFrame();
        /// <summary>
        /// Loop flag: StartAcquisition sets it true and DeInitCurrentCamera sets it false.
        /// </summary>
        private bool ContinueAcquisition { get; set; } = true;

        /// <summary>
        /// Matches table keys as case-insensitive substrings of the model name; if several keys
        /// match, the last one enumerated wins. For example, a name containing the third key gives
        /// 8.4456 by 7.0656 with Binning 2. Without a match it falls back to the camera's own
        /// SensorWidth and SensorHeight with Binning 1, and returns before logging.
        /// </summary>
        private void DetermineSensorSize(string cameraName)
        {
            foreach (var sensor in SensorSizeDictionary)
            {
                if (cameraName.ToUpper().Contains(sensor.Key.ToUpper()))
                {
                    IsSensorSizeDefined = true;
                    SensorSizeWidth = sensor.Value.Item1;
                    SensorSizeHeight = sensor.Value.Item2;
                    Binning = sensor.Value.Item3;
                }
            }

            if (!IsSensorSizeDefined && cam != null)
            {
                SensorSizeWidth = (long)cam.SensorWidth;
                SensorSizeHeight = (long)cam.SensorHeight;
                Binning = 1;
                return;
            }

            Trace.WriteLine(string.Format("Sensor width: {0} mm, {1} mm", SensorSizeWidth, SensorSizeHeight));
        }

        /// <summary>
        /// Logs every child of the DeviceInformation category, printing a placeholder for
        /// unreadable nodes. Returns -1 on a Spinnaker error and 0 otherwise.
        /// </summary>
        public static int PrintDeviceInfo(IManagedCamera cam)
        {
            int result = 0;

            try
            {
                Trace.WriteLine("\n*** DEVICE INFORMATION ***\n");

                ICategory category = cam.GetTLDeviceNodeMap().GetNode<ICategory>("DeviceInformation");

                if (category != null && category.IsReadable)
                {
                    for (int i = 0; i < category.Children.Length; i++)
                    {
                        Trace.WriteLine(category.Children[i].Name + ": " +
                            (category.Children[i].IsReadable ? category.Children[i].ToString() : "Node not available"));
                    }

                }
                else
                {
                    Trace.WriteLine("Device control information not available.");
                }
            }
            catch (SpinnakerNET.SpinnakerException ex)
            {
                Trace.WriteLine("PrintDeviceInfo.SpinnakerException " + ex.Message);
                result = -1;
            }

            return result;
        }


        /// <summary>
        /// Key is a substring of the model name; the tuple is width, height and binning, in that
        /// order, as DetermineSensorSize reads it.
        /// </summary>
        private static Dictionary<string, Tuple<double, double, int>> SensorSizeDictionary = new Dictionary<string, Tuple<double, double, int>>
        {
            { "CM3-U3-28S4", new Tuple<double, double, int>(7.11432, 5.34312, 1) },
            { "CM3-U3-31S4", new Tuple<double, double, int>(7.0656, 5.2992, 1) },
            { "CM3-U3-50S5", new Tuple<double, double, int>(8.4456, 7.0656, 2) },
            { "CM3-U3-13S2", new Tuple<double, double, int>(4.83, 3.615, 1) },
            { "CM3-U3-13Y3", new Tuple<double, double, int>(6.144, 4.9152, 1) },
            { "GS3-U3-41C6NIR", new Tuple<double, double, int>(11.264, 11.264, 1) },
        };

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The disposed flag makes a second call a no-op. Clearing IsAcquiring first makes the wait
        /// loop in DeInitCurrentCamera return at once. Disposing the static system affects every
        /// other instance, and errors are swallowed so disposed is still set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                IsAcquiring = false;
                IsConnected = false;
                try
                {
                    Unlock();
                    cam?.EndAcquisition();
                    DeInitCurrentCamera();

                    system?.Dispose();
                    system = null;

                }
                catch { }

            }

            disposed = true;
        }


        #region IBasicCameraHidden
        /// <summary>
        /// Explicit interface members forwarding to CameraBase; only IsAcquiring and
        /// IsSensorSizeDefined are read-only through the interface.
        /// </summary>
        int IBasicCamera.Binning
        {
            get => Binning;
            set => Binning = value;
        }

        bool IBasicCamera.CalculateStatistics
        {
            get => CalculateStatistics;
            set => CalculateStatistics = value;
        }

        int IBasicCamera.Height
        {
            get => Height;
            set => Height = value;
        }

        bool IBasicCamera.IsAcquiring
        {
            get => IsAcquiring;
        }

        bool IBasicCamera.IsConnected
        {
            get => IsConnected;
            set => IsConnected = value;
        }

        bool IBasicCamera.IsPaused
        {
            get => IsPaused;
            set => IsPaused = value;
        }

        bool IBasicCamera.IsSensorSizeDefined
        {
            get => IsSensorSizeDefined;
        }

        double IBasicCamera.SensorSizeHeight
        {
            get => SensorSizeHeight;
            set => SensorSizeHeight = value;
        }

        double IBasicCamera.SensorSizeWidth
        {
            get => SensorSizeWidth;
            set => SensorSizeWidth = value;
        }

        double IBasicCamera.MinGain
        {
            get => MinGain;
            set => MinGain = value;
        }

        double IBasicCamera.MaxGain
        {
            get => MaxGain;
            set => MaxGain = value;
        }

        double IBasicCamera.MinExposure
        {
            get => MinExposure;
            set => MinExposure = value;
        }

        double IBasicCamera.MaxExposure
        {
            get => MaxExposure;
            set => MaxExposure = value;
        }

        int IBasicCamera.Width
        {
            get => Width;
            set => Width = value;
        }

        /// <summary>
        /// Setting this through the interface is what makes the running grab loop pause, run the
        /// command once and resume.
        /// </summary>
        CameraBase.CommandDuringAcquisitionPause IBasicCamera.AcquisitionPausedCommand
        {
            get => AcquisitionPausedCommand;
            set => AcquisitionPausedCommand = value;
        }
        #endregion
    }
}
