/*
 * Groups a camera's device settings with its beam profiler settings.
 */
namespace EvmeVia.Cameras.Models
{
    public class CameraConfiguration
    {
        public DeviceConfiguration DeviceConfiguration { get; set; }
        public BeamProfilerConfiguration BeamProfilerConfiguration { get; set; }
    }
}
