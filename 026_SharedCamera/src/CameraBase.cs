using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using PostSharp.Patterns.Model;
using PropertyChanged;

namespace SharedCamera
{
    /// <summary>
    /// The base class from which camera's are object's are based on.
    /// </summary>
    [NotifyPropertyChanged]
    [AddINotifyPropertyChangedInterface]
    public abstract class CameraBase
    {
        #region Fields
        /// <summary>
        /// The minimum gain value to use when gain auto mode is use.
        /// </summary>
        private double _minGain = 0.0;

        /// <summary>
        /// The maximum gain value to use when gain auto mode is use.
        /// </summary>
        private double _maxGain = 0.0;

        /// <summary>
        /// The minimum exposure value to use when exposure auto mode is use.
        /// </summary>
        private double _minExposure = 0.0;

        /// <summary>
        /// The maximium exposure value to use when exposure auto mode is use.
        /// </summary>
        private double _maxExposure = 0.0;

        /// <summary>
        /// A value indicatin gwhether CCam is connencted to a camera object of no.
        /// </summary>
        private bool _isConnected = false;

        /// <summary>
        /// The serial number of the connected camera.
        /// </summary>
        private string _serialNumber;

        /// <summary>
        /// The name of the vendor of the connnecte camera.
        /// </summary>
        private string _Vendor;

        /// <summary>
        /// A vaue indicating whether acquisition is paused or not.
        /// </summary>
        private bool _isPaused = false;

        /// <summary>
        /// Indicates whether CCam is using a simulated camera or not.
        /// </summary>
        private bool _isVirtual = false;

        /// <summary>
        /// The width of the image.
        /// </summary>
        private int _width = 0;

        /// <summary>
        /// The height of the image.
        /// </summary>
        private int _height = 0;

        /// <summary>
        /// Thw width of the sensor/CCD/film.
        /// </summary>
        private double _sensorSizeWidth = 0;

        /// <summary>
        /// The height of the sensor/CCD/film.
        /// </summary>
        private double _sensorSizeHeight = 0;

        /// <summary>
        /// AIndicates whether IsSensorSizeWidth and IsSensorSizeHeight are defined.
        /// </summary>
        private bool _isSensorSizeDefined = false;

        /// <summary>
        /// The ID if the last aquired frame.
        /// </summary>
        private ulong _lastFrameID = 0;

        /// <summary>
        /// The camera Binning.
        /// </summary>
        private int _binning = 1;

        /// <summary>
        /// A value inidcating wether the statistics data shoud b ecalculated or not.
        /// </summary>
        private bool _calculateStatistics = true;

        /// <summary>
        /// A value indicating whether CCam is acquiring or not.
        /// </summary>
        private bool _isAcquiring = false;

        /// <summary>
        /// The maximum number of items the camera frame queue can store.
        /// </summary>
        private int _frameQueueLength = 5;

        /// <summary>
        /// Storage for saved camera frames.
        /// </summary>
        public ConcurrentQueue<CameraFrame> FrameQueue = new ConcurrentQueue<CameraFrame>();

        /// <summary>
        /// The command to execute when acquisition is paused.
        /// </summary>
        [NotChildProperty] //This is added so that the PropertyChanged Events aren' forwarded by CCam.CameraAdapter.CCamViewModel
        private CommandDuringAcquisitionPause _acquisitionPausedCommand;

        /// <summary>
        /// Synchronizes trimming of the frame queue.
        /// </summary>
        private object lockObject = new object();
        #endregion


        #region Properties
        /// <summary>
        /// Gets or sets the minimum gain value to use when gain auto mode is use.
        /// </summary>
        public double MinGain
        {
            get
            {
                return this._minGain;
            }
            set
            {
                // The NotifyPropertyChanged aspect on the class raises a change event for each
                // property setter, which is how the user interface sees updates. MinGain and
                // MaxGain are stored independently, so nothing here keeps MinGain at or below
                // MaxGain.
                this._minGain = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum gain value to use when gain auto mode is use.
        /// </summary>
        public double MaxGain
        {
            get
            {
                return this._maxGain;
            }
            set
            {
                this._maxGain = value;
            }
        }

        /// <summary>
        /// Gets or sets the minimum exposure value to use when exposure auto mode is use.
        /// </summary>
        public double MinExposure
        {      
            get
            {
                return this._minExposure;
            }
            set
            {
                // MinExposure and MaxExposure are not checked against each other either. Drivers
                // must not assume the order has been enforced.
                this._minExposure = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximium exposure value to use when exposure auto mode is use.
        /// </summary>
        public double MaxExposure
        {
            get
            {
                return this._maxExposure;
            }
            set
            {
                this._maxExposure = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a camera is connected.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return this._isConnected;
            }
            set
            {
                this._isConnected = value;
            }
        }

        /// <summary>
        /// Gets or sets the serial number of the connected camera.
        /// </summary>
        public string SerialNumber
        {
            set
            {
                this._serialNumber = value;
            }
            get
            {
                return this._serialNumber;
            }
        }

        /// <summary>
        /// Gets or sets the name of the vendor of the connnecte camera.
        /// </summary>
        public string Vendor
        {
            set
            {
                this._Vendor = value;
            }
            get
            {
                return this._Vendor;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether acquisition is paused or not.
        /// </summary>
        public bool IsPaused
        {
            get
            {
                return _isPaused;
            }

            set
            {
                _isPaused = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether CCam is using a simulated camera or not.
        /// </summary>
        public bool IsVirtual
        {
            set
            {
                this._isVirtual = value;
            }
            get
            {
                return this._isVirtual;
            }
        }

        /// <summary>
        /// Gets or sets the width of the image.
        /// </summary>
        public int Width
        {
            get
            {
                return _width;
            }

            set
            {
                _width = value;
            }
        }

        /// <summary>
        /// Gets or sets the height of the image.
        /// </summary>
        public int Height
        {
            get
            {
                return _height;
            }

            set
            {
                _height = value;
            }
        }

        /// <summary>
        /// Gets or sets the width of the sensor/CCD/film.
        /// </summary>
        public double SensorSizeWidth
        {
            get
            {
                return this._sensorSizeWidth;
            }
            set
            {
                this._sensorSizeWidth = value;
            }
        }

        /// <summary>
        /// Gets or set the height of the sensor/CCD/film.
        /// </summary>
        public double SensorSizeHeight
        {
            get
            {
                return this._sensorSizeHeight;
            }
            set
            {
                this._sensorSizeHeight = value;
            }
        }

        /// <summary>
        /// Gets or set a value indicating whether IsSensorSizeWidth and IsSensorSizeHeight are defined.
        /// </summary>
        public bool IsSensorSizeDefined
        {
            get
            {
                return this._isSensorSizeDefined;
            }
            set
            {
                // The code never sets this flag from the sensor size values. Drivers have to set
                // it themselves when they fill SensorSizeWidth and SensorSizeHeight, because the
                // default size of 0 cannot be told apart from an unknown size.
                this._isSensorSizeDefined = value;
            }
        }

        /// <summary>
        /// Gets or sets the ID if the last aquired frame.
        /// </summary>
        public ulong LastFrameID
        {
            get
            {
                return _lastFrameID;
            }

            set
            {
                // The frame ID is a ulong, so it can count frames for a very long time before
                // wrapping.
                _lastFrameID = value;
            }
        }

        /// <summary>
        /// Gets or sets the camera Binning.
        /// </summary>
        public int Binning
        {
            set
            {
                // The default of 1 means no binning. The value is stored as given with no range
                // check, so Width and Height are not adjusted here.
                this._binning = value;
            }
            get
            {
                return this._binning;
            }
        }

        /// <summary>
        /// Gets or sets a value inidcating wether the statistics data shoud b ecalculated or not.
        /// </summary>
        public bool CalculateStatistics
        {
            set
            {
                // Only the flag is stored here. GetStatistics and Get8BitHistogram do not read it,
                // so callers decide whether to compute statistics.
                this._calculateStatistics = value;
            }
            get
            {
                return this._calculateStatistics;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether CCam is acquiring or not.
        /// </summary>
        public bool IsAcquiring
        {
            get
            {
                return this._isAcquiring;
            }
            set
            {
                this._isAcquiring = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum number of items the camera frame queue can store.
        /// </summary>
        public int FrameQueueLength
        {
            set
            {
                // The limit is only applied in QueueCameraFrame. Setting it does not trim frames
                // that are already queued.
                this._frameQueueLength = value;
            }
            get
            {
                return this._frameQueueLength;
            }
        }
        #endregion



        #region Delegate
        /// <summary>
        /// A command that can be executed when acquisition is paused.
        /// </summary>
        public delegate void CommandDuringAcquisitionPause();

        /// <summary>
        /// Command that can be executed when acquisition is paused.
        /// </summary>
        public CommandDuringAcquisitionPause AcquisitionPausedCommand
        { 
            get
            {
                // This may be null when no command has been assigned, so callers have to check it
                // before invoking it.
                return this._acquisitionPausedCommand;
            }
            set
            {
                // The backing field is marked NotChildProperty, so the delegate is not treated as
                // a child object whose changes get forwarded. Only the replacement of the delegate
                // itself is reported.
                this._acquisitionPausedCommand = value;
                    
            }
        }
        #endregion




        #region Methods
        

        /// <summary>
        /// Clears the frame queue.  May want to us this when camera stops "queueing". <see cref="AcquisitionPausedCommand"/> as well.
        /// </summary>
        public void ClearCameraFrameQueue()
        {
            // This drains until TryDequeue reports an empty queue. Frames queued by other threads
            // during or after the loop can still be there when it returns.
            CameraFrame cameraFrame;
            while (FrameQueue.TryDequeue(out cameraFrame)) ;
        }

        /// <summary>
        /// Queues a camera frame, dropping the oldest one when the queue is full.
        /// </summary>
        /// <param name="cameraFrame">A camera frame to queue.</param>
        public void QueueCameraFrame(CameraFrame cameraFrame)
        {
            // The frame is added before the lock is taken, so enqueues from several threads never
            // wait on each other. Only the trimming is serialized. For a short moment the queue
            // can hold more than FrameQueueLength items, until the trim below runs.
            FrameQueue.Enqueue(cameraFrame);
            lock (lockObject)   //Lock so only one thread trims the queue at a time
            {
                // At most one frame is dropped per call, always the oldest at the head. With the
                // default length of 5, the sixth frame makes the count 6 and the first frame is
                // removed, leaving 5. If FrameQueueLength is lowered, say from 5 to 2, the queue
                // only shrinks by one per new frame, so it takes three more frames to reach 2. A
                // length of zero or less drops one frame per call but never empties the queue.
                if (FrameQueue.Count > FrameQueueLength)
                {
                    CameraFrame cf;
                    // The result is ignored. Another consumer may already have dequeued, and a
                    // failed TryDequeue just leaves the queue as it is.
                    FrameQueue.TryDequeue(out cf);
                }
            }
        }

        /// <summary>
        /// Stops taking frams until resumed.
        /// </summary>
        public void Pause()
        {
            // The only effect here is the flag change. Drivers and consumers must read IsPaused
            // themselves to stop handling frames. The flag change is reported to the user
            // interface.
            this.IsPaused = true;
        }

        /// <summary>
        /// Resumes taking frames when paused.
        /// </summary>
        public void Resume()
        {
            // This only clears the flag. Frames that were queued while paused are kept unless
            // ClearCameraFrameQueue is called.
            this.IsPaused = false;
        }

        /// <summary>
        /// Internal method to get statistics for current frame.
        /// </summary>
        /// <param name="rangeMin">Starting range, aligned on qword boundary (logical DIBs only).</param>
        /// <param name="rangeMax">Ending range, aligned on qword boundary (logical DIBs only).</param>
        /// <param name="pixelValueMin">Minimum pixel value.</param>
        /// <param name="pixelValueMax">Maximum pixel value.</param>
        /// <param name="numPixelValues">Number of pixel values.</param>
        /// <param name="pixelValueMean">Mean pixel value.</param>
        /// <param name="Histogram">Gray level Histogram.</param>
        public void GetStatistics(out uint rangeMin, out uint rangeMax, out uint pixelValueMin, out uint pixelValueMax, out uint numPixelValues, out double pixelValueMean, int[] Histogram)
        { 
            rangeMin = 0;
            while (rangeMin < (uint)Histogram.Length && Histogram[rangeMin] == 0)
                rangeMin++;

            // This scans down from the last bin. The loop stops at index 0, so the index stays
            // inside the array. For an all-zero histogram rangeMax ends at 0.
            rangeMax = (uint)(Histogram.Length - 1);
            while (Histogram[rangeMax] == 0 && rangeMax > 0)
                rangeMax--;

            pixelValueMin = rangeMin;
            pixelValueMax = rangeMax;
            numPixelValues = rangeMin <= rangeMax ? rangeMax - rangeMin + 1 : 0;

            pixelValueMean = 0;
            long pixelCount = 0;
            for (uint j = rangeMin; j <= rangeMax; j++)
            {
                pixelValueMean += (double)Histogram[j] * j;
                pixelCount += Histogram[j];
            }
            if (pixelCount > 0)
                pixelValueMean /= (double)pixelCount;
        }

        /// <summary>
        /// Returns a histogram with 256 bins where the index is the color value the value is the number of
        /// pixels this color occurs in the frame from the camera.
        /// </summary>
        /// <param name="buffer">The bytes array to generate the histogram.</param>
        /// <returns>An array where the index is the color value and the value is the number of
        /// pixels this color occurs in the frame from the camera.</returns>
        public int[] Get8BitHistogram(byte[] buffer)
        {
            // The histogram has one bin for each possible byte value, so any byte in the buffer is
            // a valid index and no bounds check is needed.
            int[] pixelCountPerPixelValue = new int[256]; //All values are initialized to 0.
            // Every byte counts as one pixel, so the buffer is read as 8 bits per pixel with a
            // single channel. For example, a 640 by 480 frame gives 307200 counts in total. An
            // empty buffer returns all 256 bins as zero, and a null buffer throws.
            for (int i = 0; i < buffer.Length; i++)
                pixelCountPerPixelValue[buffer[i]]++;
            return pixelCountPerPixelValue;
        }
        #endregion
    }
}
