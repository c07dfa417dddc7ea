// Stand-in for the SpinnakerNET camera SDK (a device; not served): the enumerations whose names are the
// symbolic values of the simulated camera's enumeration nodes, and the image status and statistics channels.
namespace SpinnakerNET
{
    public enum PixelFormatEnums { Mono8, Mono16 }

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
}
