// Stand-in for the SpinnakerNET camera SDK (a device; not served): the device information the GUI shows,
// read from a camera's transport-layer node map (empty where the node is missing).
using SpinnakerNET.GenApi;

namespace SpinnakerNET.GUI
{
    public class DeviceInformation
    {
        public DeviceInformation(INodeMap tlDeviceNodeMap)
        {
            DeviceID = Read(tlDeviceNodeMap, "DeviceID");
            DeviceModelName = Read(tlDeviceNodeMap, "DeviceModelName");
            DeviceDisplayName = Read(tlDeviceNodeMap, "DeviceDisplayName");
        }

        public string DeviceID { get; }
        public string DeviceModelName { get; }
        public string DeviceDisplayName { get; }

        private static string Read(INodeMap nodeMap, string name)
        {
            var node = nodeMap.GetNode<IString>(name);
            return node != null && node.IsReadable ? node.Value : "";
        }
    }
}
