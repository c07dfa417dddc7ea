using System;
using System.Threading;
using System.Threading.Tasks;
using static SharedCamera.CameraBase;
namespace SharedCamera;

using System.ComponentModel;

/// <summary>
/// BasiCamera describes a single camera in command and acquisition. 
/// The final camera class should inherit this interface.
/// </summary>
public interface IBasicCamera
{

    /// <summary>
    /// Most recently captured frame.
    /// </summary>
    CameraFrame LastFrame { get; set; }
    /// <summary>
    /// Vertical and horizontal binning of the camera. Cannot be separated 
    /// </summary>
    int Binning { get; set; }

    /// <summary>
    /// When true, frames are expected to carry histogram and pixel statistics.
    /// </summary>
    bool CalculateStatistics { get; set; }


    int Height { get; set; }
    bool IsAcquiring { get; }
    bool IsConnected { get; set; }
    bool IsPaused { get; set; }
    /// <summary>
    /// Reports whether SensorSizeWidth and SensorSizeHeight have been set.
    /// </summary>
    bool IsSensorSizeDefined { get; }

    /// <summary>
    /// Gets or sets the sensor size height. The convention is landscape, i.e. Width > Height.
    /// </summary>
    /// <value>
    /// The sensor size height.
    /// </value>
    double SensorSizeHeight { get; set; }

    /// <summary>
    /// Gets or sets the sensor size width. The convention is landscape, i.e. Width > Height.
    /// </summary>
    /// <value>
    /// The sensor size width.
    /// </value>
    double SensorSizeWidth { get; set; }

    /// <summary>
    /// Gain bounds that SetGain values are expected to fall within.
    /// </summary>
    double MinGain { get; set; }
    double MaxGain { get; set; }
    /// <summary>
    /// Exposure bounds that SetExposure values are expected to fall within.
    /// </summary>
    double MinExposure { get; set; }
    double MaxExposure { get; set; }
    int Width { get; set; }

    event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Lock, Unlock and IsLocked mark the camera as held by one user so others do not command it at
    /// the same time.
    /// </summary>
    bool IsLocked();

    void DeInitCurrentCamera();

    void DisableHardwareTrigger();


    void Dispose();

    void EnableHardwareTrigger();

    double GetExposure();

    double GetGain();

    bool GetIsExposureAuto();

    bool GetIsTriggerExternal();

    void Initialize();

    /// <summary>
    /// Connects to the camera with the given serial number rather than the first one found.
    /// </summary>
    void Initialize(string serialNumber);

    /// <summary>
    /// Connects using an existing vendor camera handle, such as ICameraInfo.CameraObject.
    /// </summary>
    void Initialize(object cameraObject);

    void Lock();

    /// <summary>
    /// Returns false when the camera cannot mirror the image on that axis.
    /// </summary>
    bool TryReverseX();
    bool TryReverseY();

    void SetAutoExposure(bool status);
    void SetAutoGain(bool status);

    void SetExposure(double exposure);

    void SetGain(double gain);

    void Unlock();
    /// <summary>
    /// Sets vertical binning alone, although Binning applies to both axes together.
    /// </summary>
    void OverrideVerticalBinning(int value);
    /// <summary>
    /// The afterCapture callback is awaited after each captured frame.
    /// </summary>
    Task StartAcquisition(Func<Task> afterCapture);


    /// <summary>
    /// Command to run while acquisition is paused.
    /// </summary>
    CommandDuringAcquisitionPause AcquisitionPausedCommand { get; set; }

}
