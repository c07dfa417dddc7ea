// Stand-in for the SpinnakerNET camera SDK (a device; not served): the enumerations whose names are the
// symbolic values of the simulated camera's enumeration nodes, the image formats, status and statistics
// channels, the colour processing algorithms and the error codes of SpinnakerException.
namespace SpinnakerNET
{
    public enum PixelFormatEnums { Mono8, Mono16, Polarized8, RGB8, BGR8, BGRa8 }

    public enum AcquisitionModeEnums { Continuous, SingleFrame }

    public enum ExposureAutoEnums { Off, Once, Continuous }

    public enum ExposureModeEnums { Timed, TriggerWidth }

    public enum GainAutoEnums { Off, Once, Continuous }

    public enum TriggerModeEnums { Off, On }

    public enum TriggerSourceEnums { Software, Line0, Line1, Line2, Line3 }

    public enum TriggerSelectorEnums { AcquisitionStart, FrameStart, FrameBurstStart }

    public enum TriggerOverlapEnums { Off, ReadOut }

    public enum TriggerActivationEnums { RisingEdge, FallingEdge }

    public enum ImageStatus { IMAGE_NO_ERROR, IMAGE_DATA_INCOMPLETE }

    public enum StatisticsChannel
    {
        StatisticsChannel_Grey,
        StatisticsChannel_Red,
        StatisticsChannel_Green,
        StatisticsChannel_Blue,
        StatisticsChannel_Hue,
        StatisticsChannel_Saturation,
        StatisticsChannel_Lightness
    }

    public enum ColorProcessingAlgorithm
    {
        NO_COLOR_PROCESSING,
        NEAREST_NEIGHBOR_FAST,
        NEAREST_NEIGHBOR_AVG,
        NEAREST_BILINEAR_INTERPOLATION,
        NEAREST_EDGE_SENSING,
        NEAREST_HQ_LINEAR,
        IPP,
        DIRECTIONAL,
        DIRECTIONAL_RIGOROUS,
        NEAREST_WEIGHTED_DIRECTIONAL
    }

    public enum Error
    {
        SPINNAKER_ERR_ERROR = -1001,
        SPINNAKER_ERR_NOT_INITIALIZED = -1002,
        SPINNAKER_ERR_RESOURCE_IN_USE = -1004,
        SPINNAKER_ERR_INVALID_HANDLE = -1006,
        SPINNAKER_ERR_INVALID_PARAMETER = -1009,
        SPINNAKER_ERR_IO = -1010,
        SPINNAKER_ERR_TIMEOUT = -1011,
        SPINNAKER_ERR_ABORT = -1012,
        SPINNAKER_ERR_GENICAM_INVALID_ARGUMENT = -2001,
        SPINNAKER_ERR_GENICAM_OUT_OF_RANGE = -2002,
        SPINNAKER_ERR_GENICAM_ACCESS = -2006
    }
}
