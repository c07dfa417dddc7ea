// Stand-in for the SpinnakerNET camera SDK (a device; not served): what the GUI shows of a grabbed image.
namespace SpinnakerNET.GUI
{
    public class ImageInfo
    {
        public uint Width { get; set; }
        public uint Height { get; set; }
        public string PixelFormat { get; set; }
        public uint BPP { get; set; }
        public ulong FrameId { get; set; }
        public ulong Timestamp { get; set; }
    }
}
