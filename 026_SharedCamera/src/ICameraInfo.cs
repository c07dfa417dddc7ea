using PostSharp.Patterns.Model;

namespace SharedCamera;

/// <summary>
/// Describes an instance of a camera, meaning information that uniquely identifies 
/// this camera to the slave.
/// </summary>
[NotifyPropertyChanged()]
public interface ICameraInfo
{
    /// <summary>
    /// A fixed name of the particular camera instance. Should be unique among the cameras.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the serial number.
    /// </summary>
    string SerialNumber { get; }

    /// <summary>
    /// Gets the vendor.
    /// </summary>
    string Vendor { get; }
    /// <summary>
    /// Indicator that the camera instance has been locked to a particular slave. 
    /// Really could be epihpenomenologically defined but some cameras could be shared
    /// by multiple slave instances. 
    /// </summary>
    bool IsLocked { get; set; }

    /// <summary>
    /// Indicates that this actual camera. Real camera is false. 
    /// </summary>
    bool IsVirtual { get; set; }

    /// <summary>
    /// Vendor-specific camera handle, typed as object so this interface does not depend on any
    /// vendor library.
    /// </summary>
    object CameraObject { get; set; }
}
