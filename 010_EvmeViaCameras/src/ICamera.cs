/*
 * Declares the camera contract that view models and position providers work against. It extends
 * INotifyPropertyChanged and IDisposable, so its state changes can be watched and its resources
 * released. Most settings are a read-only property paired with a Set method that returns bool.
 * Acquisition control is asynchronous, and frames flow through a queue whose length the caller can
 * set.
 */
using EvmeVia.Cameras.Models;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace EvmeVia.Cameras
{
    /// <summary>
    /// The public surface of <see cref="CameraBase"/> that view models and position providers use.
    /// </summary>
    public interface ICamera : INotifyPropertyChanged, IDisposable
    {
        string Vendor { get; }
        string Model { get; }
        string SerialNumber { get; }
        string Id { get; }
        bool IsConnected { get; }
        bool IsConnecting { get; }
        bool IsVirtual { get; }
        /// <summary>
        /// PixelSize is the only identity or geometry value here that callers may write.
        /// </summary>
        double PixelSize { get; set; }

        int PixelBinning { get; }
        int PixelBinningExtended { get; set; }
        bool IsBinningSupported { get; }
        /// <summary>
        /// Binning, exposure, gain and the external trigger are changed through their Set methods
        /// rather than through property setters, and each method reports its outcome as a bool.
        /// </summary>
        bool SetPixelBinning(int binning);

        int OffsetX { get; }
        int OffsetY { get; }
        int Width { get; }
        int Height { get; }
        int MaxWidth { get; }
        int MaxHeight { get; }
        bool IsSensorSizeDetermined { get; }
        double SensorHeight { get; }
        double SensorWidth { get; }

        bool IsRoiAvalable { get; set; }
        bool IsRoiEnabled { get; set; }
        RoiSettings RoiSettings { get; set; }
        void ResetRoiRange();
        /// <summary>
        /// SetRoi takes no arguments, so the region it applies must come from state the camera
        /// already holds, such as RoiSettings.
        /// </summary>
        void SetRoi();

        double ExposureMsRangeMin { get; }
        double ExposureRangeMin { get; }
        double ExposureMsRangeMax { get; }
        double ExposureRangeMax { get; }
        bool IsExposureAutoAvailable { get; }
        bool IsExposureAuto { get; }
        double ExposureMs { get; set; }
        double Exposure { get; }
        bool SetExposure(double exposure);
        bool SetAutoExposure(bool turnOn);

        double GainRangeMin { get; }
        double GainRangeMax { get; }
        bool IsGainAutoAvailable { get; }
        bool IsGainAuto { get; }
        double GainExtended { get; set; }
        double Gain { get; }
        bool SetGain(double gain);
        bool SetAutoGain(bool turnOn);

        bool IsExternalTriggeringSupported { get; }
        bool IsExternalTriggerEnabled { get; }
        bool SetExternalTrigger(bool turnOn);

        long DataThroughput { get; }
        void UpdateDataThroughput();
        void SetDataThroughput(long targetBytesPerSecond);
        long GetMaxDataThroughput();

        bool IsAcquiring { get; }
        bool IsPaused { get; }
        /// <summary>
        /// This property is typed by a type nested in CameraBase, so every implementer depends on
        /// that class.
        /// </summary>
        CameraBase.CommandDuringAcquisitionPause AcquisitionPausedCommand { get; set; }
        /// <summary>
        /// Each acquisition step is awaited and reports its outcome as a bool instead of throwing
        /// through the interface.
        /// </summary>
        Task<bool> StartAcquisitionAsync();
        Task<bool> StopAcquisitionAsync();
        Task<bool> PauseAcquisitionAsync();
        Task<bool> ResumeAcquisitionAsync();

        ulong LastFrameID { get; }
        int[] Histogram { get; }
        int NumPixelValues { get; }
        int PixelValueMax { get; }
        double PixelValueMean { get; }
        int PixelValueMin { get; }
        int FrameQueueLength { get; set; }
        /// <summary>
        /// The caller passes the id of the frame it last saw; QueueCameraFrame and
        /// ClearCameraFrameQueue manage the queue bounded by FrameQueueLength.
        /// </summary>
        CameraFrame GetLastFrame(long lastFrameId);
        void ClearCameraFrameQueue();
        void QueueCameraFrame(CameraFrame cameraFrame);

        /// <summary>
        /// Lock and Unlock form a pair, so every Lock needs a matching Unlock.
        /// </summary>
        void Lock();
        void Unlock();
        /// <summary>
        /// The configuration argument is optional and is null when omitted; DeInitialize is its
        /// counterpart.
        /// </summary>
        void Initialize(DeviceConfiguration initialConfiguration = null);
        void DeInitialize();
    }
}
