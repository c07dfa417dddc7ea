// Stand-in for the SpinnakerNET camera SDK (a device; not served): the video recorder. It writes each appended
// frame to one file as a binary Netpbm image (PGM for mono formats, PPM for colour), one after the other.
using System.IO;

namespace SpinnakerNET.Video
{
    public class ManagedSpinVideo
    {
        private readonly object sync = new object();
        private FileStream file;

        public string FileName { get; private set; }

        public void Open(string fileName)
        {
            lock (sync)
            {
                if (file != null)
                    throw new SpinnakerException($"Spinnaker: Video file '{FileName}' is already open. [-1004]", Error.SPINNAKER_ERR_RESOURCE_IN_USE);
                file = File.Create(fileName);
                FileName = fileName;
            }
        }

        public void Append(IManagedImage image)
        {
            lock (sync)
            {
                if (file == null)
                    throw new SpinnakerException("Spinnaker: No video file is open. [-1006]", Error.SPINNAKER_ERR_INVALID_HANDLE);
                ManagedImage.WriteNetpbm(image, file);
            }
        }

        public void Close()
        {
            lock (sync)
            {
                file?.Dispose();
                file = null;
            }
        }
    }
}
