using Mint.Services;

namespace Garlic
{
    /// <summary>
    /// One smooth wavelength scan as shown to the user: the motor positions collected while it ran.
    /// </summary>
    public class SingleScanInformation
    {
        public SingleScanInformation(SmoothWavelengthSettingMotorsDebugInfo motorsDebugInfo)
        {
            MotorsDebugInfo = motorsDebugInfo;
        }

        public SmoothWavelengthSettingMotorsDebugInfo MotorsDebugInfo { get; }
    }
}
