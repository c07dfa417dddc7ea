// Stand-in for the SpinnakerNET camera SDK (a device; not served): the stream information the GUI shows
// (frame rates, image, camera exposure and gain, cursor, zoom and display size), kept as it is reported.
using System;

namespace SpinnakerNET.GUI
{
    public class ImageStreamInformation
    {
        public double ProcessedFrameRate { get; internal set; }
        public double DisplayedFrameRate { get; internal set; }
        public double ReceivedFrameRate { get; internal set; }
        public double CameraFrameRate { get; internal set; }
        public uint ImageWidth { get; internal set; }
        public uint ImageHeight { get; internal set; }
        public string PixelFormat { get; internal set; }
        public uint BitsPerPixel { get; internal set; }
        public ulong FrameId { get; internal set; }
        public ulong Timestamp { get; internal set; }
        public DateTime UpdateTime { get; internal set; }
        public double ExposureTime { get; internal set; }
        public double Gain { get; internal set; }
        public string CursorPosition { get; internal set; }
        public string PixelValue { get; internal set; }
        public string ZoomLevel { get; internal set; }
        public string DisplaySize { get; internal set; }
    }

    public class StreamInformationTracker
    {
        public ImageStreamInformation StreamInfo { get; } = new ImageStreamInformation();

        public void UpdateFrameRates(double processedFrameRate, double displayedFrameRate, double receivedFrameRate, double cameraFrameRate)
        {
            StreamInfo.ProcessedFrameRate = processedFrameRate;
            StreamInfo.DisplayedFrameRate = displayedFrameRate;
            StreamInfo.ReceivedFrameRate = receivedFrameRate;
            StreamInfo.CameraFrameRate = cameraFrameRate;
        }

        public void UpdateImageInfo(ImageInfo imageInfo)
        {
            StreamInfo.ImageWidth = imageInfo.Width;
            StreamInfo.ImageHeight = imageInfo.Height;
            StreamInfo.PixelFormat = imageInfo.PixelFormat;
            StreamInfo.BitsPerPixel = imageInfo.BPP;
            StreamInfo.FrameId = imageInfo.FrameId;
            StreamInfo.Timestamp = imageInfo.Timestamp;
        }

        /// <summary>Reads the camera's exposure and gain; the update time moves only when asked.</summary>
        public void UpdateInfoData(IManagedCamera camera, bool updateTimestamp)
        {
            if (camera.ExposureTime.IsReadable)
                StreamInfo.ExposureTime = camera.ExposureTime.Value;
            if (camera.Gain.IsReadable)
                StreamInfo.Gain = camera.Gain.Value;
            if (updateTimestamp)
                StreamInfo.UpdateTime = DateTime.Now;
        }

        public void UpdateCursorPositions(string cursorPosition, string pixelValue)
        {
            StreamInfo.CursorPosition = cursorPosition;
            StreamInfo.PixelValue = pixelValue;
        }

        public void UpdateZoomLevel(string zoomLevel) => StreamInfo.ZoomLevel = zoomLevel;

        public void UpdateDisplaySize(string displaySize) => StreamInfo.DisplaySize = displaySize;
    }
}
