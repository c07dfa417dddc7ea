/*
 * Pairs a device serial number with whether its settings live in the explicit tree or a server
 * folder.
 */
namespace LightComposer.Configuration
{
    public class DeviceConfigurationInfo
    {
        public string SerialNumber { get; }
        public bool IsExplicit { get; }

        public DeviceConfigurationInfo(string serialNumber, bool isExplicit)
        {
            SerialNumber = serialNumber;
            IsExplicit = isExplicit;
        }
    }
}
