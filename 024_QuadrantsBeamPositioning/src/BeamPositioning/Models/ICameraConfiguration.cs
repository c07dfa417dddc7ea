/*
 * Declares reading and applying a camera configuration, and names the kinds of camera hardware.
 */
namespace BeamPositioning.Models
{
    public interface ICameraConfiguration
    {
        CameraConfiguration GetConfiguration();
        void ApplyConfiguration(CameraConfiguration config);
    }

    public enum CameraHardwareType
    {
        None,
        Spinnaker,
        Basic
    }
}
