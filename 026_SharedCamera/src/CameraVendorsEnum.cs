namespace SharedCamera;

/// <summary>
/// Specifies the vendor of the camera.
/// </summary>
public enum CameraVendorsEnum
{
    /// <summary>
    /// The Valvobex
    /// </summary>
    Valvobex,

    /// <summary>
    /// The allied vision
    /// </summary>
    AlliedVision
}
