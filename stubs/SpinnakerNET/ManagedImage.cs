// Stand-in for the SpinnakerNET camera SDK (a device; not served): images grabbed from the simulated
// camera's stream (each holds one of its buffers until released or disposed), images over their own or an
// outside pixel buffer, and their grey-level statistics.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace SpinnakerNET
{
    public unsafe interface IManagedImage : IDisposable
    {
        uint Width { get; }
        uint Height { get; }
        uint OffsetX { get; }
        uint OffsetY { get; }
        PixelFormatEnums PixelFormat { get; }
        string PixelFormatName { get; }
        uint BitsPerPixel { get; }
        uint Stride { get; }
        ulong DataSize { get; }
        byte[] ManagedData { get; }
        byte* NativeData { get; }
        Bitmap bitmap { get; }
        ulong FrameID { get; }
        ulong TimeStamp { get; }
        bool IsIncomplete { get; }
        ImageStatus ImageStatus { get; }
        ManagedChunkData ChunkData { get; }
        void Release();
        void CalculateStatistics(ManagedImageStatistics statistics);
        IManagedImage Convert(PixelFormatEnums destFormat);
        void Convert(IManagedImage destImage, PixelFormatEnums destFormat);
        void DeepCopy(IManagedImage sourceImage);
        void Save(string fileName);
    }

    public unsafe partial class ManagedImage : IManagedImage
    {
        private static ColorProcessingAlgorithm defaultColorProcessing = ColorProcessingAlgorithm.NEAREST_NEIGHBOR_FAST;

        private ManagedCamera stream;
        private int acquisition;
        private bool released;
        private byte[] data;
        private byte* external;
        private GCHandle pin;
        private Bitmap view;
        private IManagedImage viewSource;

        internal ManagedImage(uint width, uint height, uint offsetX, uint offsetY, PixelFormatEnums pixelFormat, byte[] data, ulong frameId, ulong timeStamp, ManagedCamera stream, int acquisition)
        {
            Width = width;
            Height = height;
            OffsetX = offsetX;
            OffsetY = offsetY;
            PixelFormat = pixelFormat;
            this.data = data;
            FrameID = frameId;
            TimeStamp = timeStamp;
            this.stream = stream;
            this.acquisition = acquisition;
        }

        /// <summary>An empty image, to be filled by DeepCopy or Convert.</summary>
        public ManagedImage() : this(0, 0, 0, 0, PixelFormatEnums.Mono8, new byte[0], 0, 0, null, 0) { }

        /// <summary>Deep copy of an image; the copy owns no stream buffer.</summary>
        public ManagedImage(IManagedImage source) : this()
        {
            DeepCopy(source);
        }

        /// <summary>An image over the given pixel buffer, or over its own zeroed buffer when the buffer is null.</summary>
        public ManagedImage(uint width, uint height, uint offsetX, uint offsetY, PixelFormatEnums pixelFormat, void* buffer)
            : this(width, height, offsetX, offsetY, pixelFormat, buffer == null ? new byte[width * height * BytesPerPixel(pixelFormat)] : null, 0, 0, null, 0)
        {
            external = (byte*)buffer;
        }

        ~ManagedImage()
        {
            if (pin.IsAllocated)
                pin.Free();
        }

        public uint Width { get; private set; }
        public uint Height { get; private set; }
        public uint OffsetX { get; private set; }
        public uint OffsetY { get; private set; }
        public PixelFormatEnums PixelFormat { get; private set; }
        public string PixelFormatName => PixelFormat.ToString();
        public uint BitsPerPixel => BytesPerPixel(PixelFormat) * 8;
        public uint Stride => Width * BytesPerPixel(PixelFormat);
        public ulong DataSize => (ulong)Stride * Height;
        public ulong FrameID { get; private set; }
        public ulong TimeStamp { get; private set; }
        public ImageStatus ImageStatus { get; private set; } = ImageStatus.IMAGE_NO_ERROR;
        public bool IsIncomplete => ImageStatus == ImageStatus.IMAGE_DATA_INCOMPLETE;
        public ManagedChunkData ChunkData { get; private set; } = new ManagedChunkData();

        /// <summary>The pixels; an image over an outside buffer hands out a copy.</summary>
        public byte[] ManagedData
        {
            get
            {
                if (data != null)
                    return data;
                var copy = new byte[DataSize];
                Marshal.Copy((IntPtr)external, copy, 0, copy.Length);
                return copy;
            }
        }

        /// <summary>The pixels in place; the image's own buffer stays pinned until it is disposed.</summary>
        public byte* NativeData
        {
            get
            {
                if (external != null)
                    return external;
                if (!pin.IsAllocated)
                    pin = GCHandle.Alloc(data, GCHandleType.Pinned);
                return (byte*)pin.AddrOfPinnedObject();
            }
        }

        /// <summary>A 32-bit RGB bitmap over the pixels (over a BGRa8 conversion for other formats), kept until the image is disposed.</summary>
        public Bitmap bitmap
        {
            get
            {
                if (view == null && Width > 0 && Height > 0)
                {
                    viewSource = PixelFormat == PixelFormatEnums.BGRa8 ? this : Convert(PixelFormatEnums.BGRa8);
                    view = new Bitmap((int)Width, (int)Height, (int)viewSource.Stride, System.Drawing.Imaging.PixelFormat.Format32bppRgb, (IntPtr)viewSource.NativeData);
                }
                return view;
            }
        }

        public static ColorProcessingAlgorithm GetDefaultColorProcessing() => defaultColorProcessing;

        public static void SetDefaultColorProcessing(ColorProcessingAlgorithm colorAlgorithm) => defaultColorProcessing = colorAlgorithm;

        /// <summary>Hands the image's buffer back to the camera stream.</summary>
        public void Release()
        {
            if (stream == null || released)
                throw new SpinnakerException("Spinnaker: Image is not held from a camera stream. [-1006]", Error.SPINNAKER_ERR_INVALID_HANDLE);
            released = true;
            stream.ReleaseBuffer(acquisition);
        }

        /// <summary>Releases a stream buffer still held and frees the pinned pixels and the bitmap.</summary>
        public void Dispose()
        {
            if (stream != null && !released)
                Release();
            DropView();
            if (pin.IsAllocated)
                pin.Free();
            GC.SuppressFinalize(this);
        }

        public void DeepCopy(IManagedImage sourceImage)
        {
            Reshape(sourceImage.Width, sourceImage.Height, sourceImage.PixelFormat, (byte[])sourceImage.ManagedData.Clone());
            CopyInfo(sourceImage, this);
            OffsetX = sourceImage.OffsetX;
            OffsetY = sourceImage.OffsetY;
        }

        public void CalculateStatistics(ManagedImageStatistics statistics)
        {
            var step = PixelFormat == PixelFormatEnums.Mono16 ? 2 : 1;
            var histogram = new int[256];
            long sum = 0;
            var pixels = ManagedData;
            // Mono16 is little-endian: its high byte is the 8-bit grey level.
            for (var i = step - 1; i < pixels.Length; i += step)
            {
                histogram[pixels[i]]++;
                sum += pixels[i];
            }
            statistics.Set(histogram, sum);
        }

        /// <summary>Gives the image its own buffer of the given size and format; the stream buffer it held is released.</summary>
        private void Reshape(uint width, uint height, PixelFormatEnums pixelFormat, byte[] pixels)
        {
            if (stream != null && !released)
                Release();
            stream = null;
            DropView();
            if (pin.IsAllocated)
                pin.Free();
            external = null;
            data = pixels;
            Width = width;
            Height = height;
            PixelFormat = pixelFormat;
        }

        private void DropView()
        {
            view?.Dispose();
            view = null;
            if (viewSource != this)
                viewSource?.Dispose();
            viewSource = null;
        }

        private static void CopyInfo(IManagedImage source, ManagedImage destination)
        {
            destination.FrameID = source.FrameID;
            destination.TimeStamp = source.TimeStamp;
            destination.ImageStatus = source.ImageStatus;
            destination.ChunkData = source.ChunkData;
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
                throw new SpinnakerException($"Spinnaker: Statistics channel {channel} is not enabled. [-1004]", Error.SPINNAKER_ERR_RESOURCE_IN_USE);
            if (this.histogram == null)
                throw new SpinnakerException("Spinnaker: No statistics have been calculated. [-1004]", Error.SPINNAKER_ERR_RESOURCE_IN_USE);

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
