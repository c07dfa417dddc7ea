using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// Motor positions collected during a scan started with CollectMotorPositionsDebugInfo.
    /// </summary>
    [DataContract]
    public class SmoothWavelengthSettingMotorsDebugInfo
    {
    }
}
