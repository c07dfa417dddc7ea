// Stand-in for the SpinnakerNET camera SDK (a device; not served): images grabbed from the simulated
// camera's stream (each holds one of its buffers until released) and their grey-level statistics.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpinnakerNET
{
    public interface IManagedImage
    {
        uint Width { get; }
        uint Height { get; }
        PixelFormatEnums PixelFormat { get; }
        byte[] ManagedData { get; }
        ulong FrameID { get; }
        ulong TimeStamp { get; }
        bool IsIncomplete { get; }
        ImageStatus ImageStatus { get; }
        void Release();
        void CalculateStatistics(ManagedImageStatistics statistics);
    }

    public class ManagedImage : IManagedImage
    {
        private readonly ManagedCamera stream;
        private readonly int acquisition;
        private bool released;

        internal ManagedImage(uint width, uint height, PixelFormatEnums pixelFormat, byte[] data, ulong frameId, ulong timeStamp, ManagedCamera stream, int acquisition)
        {
            Width = width;
            Height = height;
            PixelFormat = pixelFormat;
            ManagedData = data;
            FrameID = frameId;
            TimeStamp = timeStamp;
            this.stream = stream;
            this.acquisition = acquisition;
        }

        /// <summary>Deep copy of an image; the copy owns no stream buffer.</summary>
        public ManagedImage(IManagedImage source)
            : this(source.Width, source.Height, source.PixelFormat, (byte[])source.ManagedData.Clone(), source.FrameID, source.TimeStamp, null, 0)
        {
            ImageStatus = source.ImageStatus;
        }

        public uint Width { get; }
        public uint Height { get; }
        public PixelFormatEnums PixelFormat { get; }
        public byte[] ManagedData { get; }
        public ulong FrameID { get; }
        public ulong TimeStamp { get; }
        public ImageStatus ImageStatus { get; } = ImageStatus.IMAGE_NO_ERROR;
        public bool IsIncomplete => ImageStatus == ImageStatus.IMAGE_DATA_INCOMPLETE;

        /// <summary>Hands the image's buffer back to the camera stream.</summary>
        public void Release()
        {
            if (stream == null || released)
                throw new SpinnakerException("Spinnaker: Image is not held from a camera stream. [-1006]");
            released = true;
            stream.ReleaseBuffer(acquisition);
        }

        public void CalculateStatistics(ManagedImageStatistics statistics)
        {
            var step = PixelFormat == PixelFormatEnums.Mono16 ? 2 : 1;
            var histogram = new int[256];
            long sum = 0;
            // Mono16 is little-endian: its high byte is the 8-bit grey level.
            for (var i = step - 1; i < ManagedData.Length; i += step)
            {
                histogram[ManagedData[i]]++;
                sum += ManagedData[i];
            }
            statistics.Set(histogram, sum);
        }
    }

    public class ManagedImageStatistics
    {
        private readonly HashSet<StatisticsChannel> enabled = new HashSet<StatisticsChannel>((StatisticsChannel[])Enum.GetValues(typeof(StatisticsChannel)));
        private int[] histogram;
        private long sum;

        public void EnableGreyOnly()
        {
            enabled.Clear();
            enabled.Add(StatisticsChannel.StatisticsChannel_Grey);
        }

        /// <summary>
        /// The range is that of the 8-bit grey levels (0 to 255); the pixel values are the lowest and
        /// highest levels present, numPixelValues the number of distinct levels present.
        /// </summary>
        public void GetStatistics(StatisticsChannel channel, ref uint rangeMin, ref uint rangeMax, ref uint pixelValueMin, ref uint pixelValueMax,
            ref uint numPixelValues, ref float mean, int[] histogram)
        {
            if (!enabled.Contains(channel))
                throw new SpinnakerException($"Spinnaker: Statistics channel {channel} is not enabled. [-1004]");
            if (this.histogram == null)
                throw new SpinnakerException("Spinnaker: No statistics have been calculated. [-1004]");

            var levels = Enumerable.Range(0, 256).Where(v => this.histogram[v] > 0).ToList();
            rangeMin = 0;
            rangeMax = 255;
            pixelValueMin = (uint)levels.First();
            pixelValueMax = (uint)levels.Last();
            numPixelValues = (uint)levels.Count;
            mean = (float)((double)sum / this.histogram.Sum());
            Array.Copy(this.histogram, histogram, Math.Min(histogram.Length, 256));
        }

        internal void Set(int[] histogram, long sum)
        {
            this.histogram = histogram;
            this.sum = sum;
        }
    }
}
