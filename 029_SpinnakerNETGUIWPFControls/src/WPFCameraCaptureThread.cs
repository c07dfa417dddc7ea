using log4net;
using log4net.Core;
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using SpinnakerNET;
using SpinnakerNET.GenApi;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// This class defines the properties, parameters, and the methods needed
    /// to capture images from the SpinnakerDotNetGUI class library.
    /// </summary>
    internal class WPFCameraCaptureThread : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(WPFCameraCaptureThread));

        //Event used to signal a grab was completed.
        internal delegate void RawImageGrabbedEvent(ref IManagedImage image);

        //! [camera]
        private readonly IManagedCamera _camera;

        //! [display_window]
        private readonly DXImageDrawingWindow _drawingWindow;

        // Image grab thread
        private Thread _rawImageBackBufferThread;
        private IManagedImage _rawImageBackBuffer;
        private readonly Mutex _rawImageMutex;

        /// <summary>
        /// GrabLoop reads this flag without taking the lock, so volatile makes StopCapture's write
        /// visible to the grab thread.
        /// </summary>
        private volatile bool _runStatus; // Stop thread running when set to false
        private long _grabbedImages;

        // Serial number for use in logging on multiple cameras
        private string _serialNumber = "";

        // Used for moving the mouse around
        private Point _cursorPosition;

        // FrameRateCalculator will collect samples from this class in a rolling average and calculate an FPS from it.
        private readonly FrameRateCalculator _receivedFrameRate = new FrameRateCalculator(10);
        private ImageInfo _imageInfo;
        private ManagedChunkData _rawImageChunkData = null;

        private bool _isDisposed = false;

        /// <summary>
        /// Zero means no previous frame, so a real frame ID of 0 is treated as having no
        /// predecessor.
        /// </summary>
        private ulong _previousFrameID = 0;
        private ulong _previousReadFrameID = 0;
        private ulong _previousReadTimestamp = 0;
        private double _cameraLeaderFrameRate = 0;

        public WPFCameraCaptureThread(IManagedCamera initCamera, DXImageDrawingWindow window)
        {
            _camera = initCamera;
            _drawingWindow = window;
            _runStatus = false;
            _imageInfo = new ImageInfo();
            _rawImageMutex = new Mutex();
            _rawImageBackBuffer = null;
            _previousReadFrameID = 0;
            _previousReadTimestamp = 0;
            _cameraLeaderFrameRate = 0;
        }

        ~WPFCameraCaptureThread()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A repeated Dispose, or a finalizer run after Dispose, does nothing.
            if (_isDisposed)
                return;

            // On the finalizer path managed objects may already be finalized, so the image and the
            // window are left alone.
            if (disposing)
            {
                // Perform image cleanup if this Dispose has not arrived as part of a finalizer
                if (_rawImageBackBuffer != null)
                {
                    _rawImageBackBuffer.Dispose();
                    _rawImageBackBuffer = null;
                }

                if (_drawingWindow != null)
                {
                    _drawingWindow.SetImageReadyEvent(); // Stop any waiting
                }
            }
            _isDisposed = true;
        }

        //
        // Returns an image information about the captured image - for use when saving to file.
        //
        internal ImageInfo RawImageInfo
        {
            get
            {
                return _imageInfo;
            }
            set
            {
                _imageInfo = value;
            }
        }

        internal ManagedChunkData RawImageChunkData
        {
            get
            {
                return _rawImageChunkData;
            }
            set
            {
                _rawImageChunkData = value;
            }
        }

        //
        // With this window we can use the mouse which will be used to move the aoi around.
        //
        internal Point CursorPosition
        {
            get
            {
                return _cursorPosition;
            }
            set
            {
                _cursorPosition = value;
            }
        }

        //
        // GetGrabbed images is used to return the amount of images grabbed while we aquired
        // in continous mode.
        //
        public Int64 GrabbedImages
        {
            get
            {
                return _grabbedImages;
            }
        }

        //
        // GetRawImage is for trying to return an image to the caller.  If lockAndWait is false
        // and the image is locked by the complementary image processing thread it returns null.
        // Note that if an image is returned it _should be disposed to avoid memory leaks.
        //
        public IManagedImage GetRawImage(Boolean lockAndWait)
        {
            // Lock image, include a wait flag to force grabbing if the image processing
            // happens to be running.
            if (lockAndWait == true)
            {
                _rawImageMutex.WaitOne();
            }
            else
            {
                // Without lockAndWait this gives up after 1 ms and returns null rather than
                // blocking behind the grab thread.
                bool gotMutex = _rawImageMutex.WaitOne(1);
                if (gotMutex == false)
                {
                    return null;
                }
            }

            try
            {
                // Ownership passes to the caller, who must dispose the image. A second call before
                // the next frame returns null.
                IManagedImage pTemp = _rawImageBackBuffer;  // Send the current front buffer
                _rawImageBackBuffer = null;                 // Don't reuse this in the next capture
                return pTemp;
            }
            finally
            {
                _rawImageMutex.ReleaseMutex();
            }
        }

        //
        // Start the _image acquisition and processing threads.
        //
        public void StartCapture()
        {
            // Start and stop lock the same object, so setting _runStatus and swapping the thread
            // don't interleave.
            lock (this)
            {
                // This is set before the thread starts so that GrabLoop's loop condition holds on
                // entry.
                _runStatus = true;
                _grabbedImages = 0;
                try
                {
                    DeviceInformation devInfo = new DeviceInformation(_camera.GetTLDeviceNodeMap());
                    // The trailing space lets the prefix sit directly before log text. It stays
                    // empty when no DeviceID can be read.
                    _serialNumber = !string.IsNullOrEmpty(devInfo.DeviceID) ? $"[SN:{devInfo.DeviceID}] " : "";
                }
                catch (Exception e)
                {
                    log.Warn("There was a problem fetching DeviceID.", e);
                    _serialNumber = "";
                }
            }
            _rawImageBackBufferThread = new Thread(GrabLoop);
            _rawImageBackBufferThread.Priority = ThreadPriority.Highest;
            _rawImageBackBufferThread.Start();
        }

        //
        // Stop the  capture thread and (possibly) the image processing thread if
        // it's been started.  Note that any running display processing will block
        // this function until a grab is complete and then stopping capture thread.
        //
        public void StopCapture()
        {
            // Only stop the thread if it is running
            if (IsRunning() == true)
            {
                // Signal thread to quit
                lock (this)
                {
                    // The flag is cleared before Join, so the loop can end after its current grab.
                    _runStatus = false;
                    //
                    // Join the thread to wait until the background capture thread is complete.
                    // This step can take a while if a running camera image processing is running
                    //
                    try
                    {
                        if (_drawingWindow != null)
                        {
                            _drawingWindow.SetImageReadyEvent(); // Stop any waiting
                        }

                        // Join can block for up to the 1000 ms grab timeout plus any in-progress
                        // display or recorder work.
                        _rawImageBackBufferThread.Join();
                    }
                    catch (Exception e)
                    {
                        log.Error($"Stop Capture thread end exception: {e}");
                        //In case DisplayCallback throws an error while processing the image and we are closing the program
                        PrintError(e.Message);
                    }
                    try
                    {
                        // Acquisition ends only after the grab thread has exited, so no
                        // GetNextImage call is in flight.
                        _camera.EndAcquisition();
                    }
                    catch (Exception e)
                    {
                        log.Error($"exception: {e}");
                        // Not a problem if trying to stop after already stopped.
                    }
                    log.Logger.Log(null, Level.Notice, $"{_serialNumber}Acquisition Ended. [{_grabbedImages}] images grabbed.", null);
                }
            }
            return;
        }

        //
        // Test to see if the image capture thread is running.
        //
        public Boolean IsRunning()
        {
            return _runStatus;
        }

        //
        // Main grabbing loop.  Continues to grab images until signaled to stop.
        //
        [HandleProcessCorruptedStateExceptions]
        public void GrabLoop()
        {
            log.Debug($"{_serialNumber}Entering grab loop.");

            // The flag is only checked between grabs, so stopping waits for the current
            // GetNextImage, which has a 1000 ms timeout.
            while (_runStatus == true)
            {
                try
                {
                    IManagedImage pResultImage = null;
                    try
                    {
                        //! [camera retrieval]
                        // Retrieve next received image and ensure image completion
                        pResultImage = _camera.GetNextImage(1000);
                        // This is measured before completeness and mutex checks, so the received
                        // rate includes frames that are later discarded.
                        _receivedFrameRate.UpdateFrameRate();
                        UpdateCameraLeaderFrameRate(pResultImage);

                        // StartCapture resets the count, so size, format and bit depth are read
                        // from the first frame of each capture only. Chunk data is taken from the
                        // second frame onward.
                        if (_grabbedImages == 0)
                        {
                            _imageInfo.Width = pResultImage.Width;
                            _imageInfo.Height = pResultImage.Height;
                            _imageInfo.PixelFormat = pResultImage.PixelFormatName;
                            _imageInfo.BPP = pResultImage.BitsPerPixel;
                            _imageInfo.FrameId = pResultImage.FrameID;
                            _imageInfo.Timestamp = pResultImage.TimeStamp;
                        }
                        else
                        {
                            _imageInfo.FrameId = pResultImage.FrameID;
                            _imageInfo.Timestamp = pResultImage.TimeStamp;
                            _rawImageChunkData = pResultImage.ChunkData;
                        }

                        // This is counted before the incomplete check, so frames dropped below
                        // still count as grabbed.
                        _grabbedImages++;

                        // Gap detection needs a previous ID, so the first frame only sets the
                        // baseline.
                        if (_previousFrameID != 0)
                        {
                            ulong currentFrameID = pResultImage.FrameID;
                            // FrameIDs are unsigned, so when the current ID is below the previous
                            // one this difference wraps to a huge value. That is why the
                            // reverse-order test comes before the gap test.
                            ulong deltaFrameID = currentFrameID - _previousFrameID;

                            // The very first frameID is always unreliable and should be ignored
                            if (currentFrameID != 0 && currentFrameID != 1)
                            {
                                // Newer GigE cameras unexpectedly arrive frame grabbing loop a few frames early (but never late).
                                if (currentFrameID < _previousFrameID)
                                {
                                    log.Debug($"{_serialNumber} Frame grab loop unexpectedly grab frame IDs in reverse order.  FrameID: Current={currentFrameID}, Previous={_previousFrameID}");
                                }
                                else if (deltaFrameID > 1)
                                {
                                    // Previous 10 and current 13 give a delta of 3, which is
                                    // logged as 2 missing frame IDs.
                                    log.Debug($"{_serialNumber} Frame grab loop detected missing {deltaFrameID - 1} frame ID{(deltaFrameID > 2 ? "s" : "")}.  FrameID: Current={currentFrameID}, Previous={_previousFrameID}");
                                }
                            }
                        }
                        _previousFrameID = pResultImage.FrameID;

                        if (pResultImage.IsIncomplete)
                        {
                            log.Warn($"Image received with incomplete status \"{pResultImage.ImageStatus.ToString()}\".");

                            if (_drawingWindow.DisplayIncomplete == false)
                            {
                                // An incomplete frame skipped here reaches neither the recorder
                                // nor the display.
                                pResultImage.Dispose();
                                continue;
                            }

                        }

                        //! [add to recorder]
                        if (_drawingWindow.RecordingInProgress)
                        {
                            // If recording is still in progress, add image to recorder
                            _drawingWindow.RecorderControl.AppendImage(pResultImage);
                        }


                        // Successfully grabbed an image so try to get mutex (should never block for long)
                        bool lockAcquired = _rawImageMutex.WaitOne(1);
                        // Waiting at most 1 ms keeps a consumer holding the mutex in GetRawImage
                        // from stalling the grab loop. This frame is dropped from display instead.
                        if (lockAcquired == false)
                        {
                            // Didn't get access so skip trying to raise a grab event
                            if (pResultImage != null)
                            {
                                pResultImage.Dispose();
                                pResultImage = null;
                            }
                            continue;
                        }

                        // The back buffer holds only the newest frame. An unread earlier frame is
                        // disposed here, since nothing else owns it.
                        if (_rawImageBackBuffer != null)
                        {
                            _rawImageBackBuffer.Dispose(); // Get rid of any old buffer
                            _rawImageBackBuffer = null;
                        }

                        // The buffer and the ready signal are set while holding the mutex. A Mutex
                        // must be released on the thread that acquired it, which is the grab
                        // thread here.
                        _rawImageBackBuffer = pResultImage;
                        pResultImage = null;
                        _drawingWindow.SetRawImageReadyEvent();
                        _rawImageMutex.ReleaseMutex();
                    }
                    catch (SpinnakerException spinEx)
                    {
                        if (pResultImage != null)
                        {
                            pResultImage.Dispose();
                        }
                        // Once stopping has begun, errors from the interrupted grab are expected
                        // and are not logged.
                        if (_runStatus == true)
                        {
                            // A timeout only means no frame arrived within 1000 ms, so the loop
                            // simply retries.
                            if (spinEx.ErrorCode == Error.SPINNAKER_ERR_TIMEOUT)
                            { //Ignore timeout and do nothing
                                log.Debug(spinEx.Message);
                            }
                            else if (spinEx.ErrorCode == Error.SPINNAKER_ERR_IO)
                            { //The camera was most likely unplugged so end it here.
                                log.Error(spinEx.Message);
                                log.Error("Stopping Image Grabbing Thread.");
                                // This exits the loop without clearing _runStatus, so IsRunning
                                // still reports true. A later StopCapture then joins the finished
                                // thread and ends acquisition.
                                return;
                            }
                            else
                            { //Some other error that isn't critical
                                log.Error(spinEx.Message);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        if (pResultImage != null)
                        {
                            pResultImage.Dispose();
                        }
                        // Other failures are logged and the loop carries on with the next frame.
                        if (_runStatus == true)
                        {
                            log.Error(e.Message);
                        }
                    }
                }
                catch (SpinnakerException spinEx)
                {
                    if (_runStatus == true)
                    {
                        log.Error($"{_serialNumber} Grab loop had an error.", spinEx);
                    }
                }
            } // while(bRunstatus)...
        }

        //
        // Gets the frame rate calculated from how fast the image grab loop is running.
        //
        public double GetReceivedFPS()
        {
            return _receivedFrameRate.GetFrameRate();
        }

        //
        // Gets the frame rate reported by the camera
        //
        public double GetCameraLeaderFPS()
        {
            return _cameraLeaderFrameRate;
        }

        //
        // Camera grabbing loop reports the frame rate used when a frame is pulled
        //
        public void UpdateCameraLeaderFrameRate(IManagedImage pImage)
        {
            // A null image leaves the baseline and the last rate unchanged.
            if (pImage == null)
            {
                return;
            }

            UInt64 timestamp = pImage.TimeStamp;
            UInt64 frameId = pImage.FrameID;

            // The rate is only recomputed when both ID and timestamp move forward from a nonzero
            // baseline. On the first frame, a reset or a reversal, the last rate is kept and the
            // baseline moves to this frame.
            if ((frameId > _previousReadFrameID) && (timestamp > _previousReadTimestamp) && _previousReadTimestamp != 0 && _previousReadFrameID != 0)
            {
                // TimeStamp is taken as nanoseconds, hence the 1e9. For example, IDs 100 to 105
                // over 50,000,000 ns give 5 * 1e9 / 5e7 = 100 fps.
                _cameraLeaderFrameRate = (frameId - _previousReadFrameID) * 1e9 / (timestamp - _previousReadTimestamp);
                _previousReadTimestamp = timestamp;
                _previousReadFrameID = frameId;
            }
            else
            {
                _previousReadTimestamp = timestamp;
                _previousReadFrameID = frameId;
            }
        }

        //
        // Prints an API exception error when it occurs.
        //
        void PrintError(String error)
        {
        }
    }
}
