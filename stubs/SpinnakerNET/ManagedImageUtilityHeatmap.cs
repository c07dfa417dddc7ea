// Stand-in for the SpinnakerNET camera SDK (a device; not served): the heatmap utility. A Mono8 image becomes
// an RGB8 image: grey levels below the lower end of the range take the start colour, those above the upper end
// the end colour, and those between run through the colours from start to end in the order of HeatmapColor.
using System;

namespace SpinnakerNET
{
    public enum HeatmapColor
    {
        HEATMAP_BLACK = 1,
        HEATMAP_BLUE = 2,
        HEATMAP_CYAN = 3,
        HEATMAP_GREEN = 4,
        HEATMAP_YELLOW = 5,
        HEATMAP_RED = 6,
        HEATMAP_WHITE = 7
    }

    public static class ManagedImageUtilityHeatmap
    {
        private static readonly byte[,] Colors =
        {
            { 0, 0, 0 }, { 0, 0, 255 }, { 0, 255, 255 }, { 0, 255, 0 }, { 255, 255, 0 }, { 255, 0, 0 }, { 255, 255, 255 }
        };

        private static readonly object Sync = new object();
        private static HeatmapColor startColor = HeatmapColor.HEATMAP_BLACK;
        private static HeatmapColor endColor = HeatmapColor.HEATMAP_WHITE;
        private static uint rangeMinPercent;
        private static uint rangeMaxPercent = 100;

        public static void SetHeatmapColorGradient(HeatmapColor start, HeatmapColor end)
        {
            lock (Sync)
            {
                startColor = start;
                endColor = end;
            }
        }

        /// <summary>The range in percent of the grey scale (0 to 100).</summary>
        public static void SetHeatmapRange(uint rangeMin, uint rangeMax)
        {
            lock (Sync)
            {
                rangeMinPercent = rangeMin;
                rangeMaxPercent = rangeMax;
            }
        }

        public static unsafe IManagedImage CreateHeatmap(IManagedImage sourceImage)
        {
            if (sourceImage.PixelFormat != PixelFormatEnums.Mono8)
                throw new SpinnakerException($"Spinnaker: Heatmap needs a Mono8 image, not {sourceImage.PixelFormatName}. [-1009]", Error.SPINNAKER_ERR_INVALID_PARAMETER);

            var palette = new byte[256, 3];
            lock (Sync)
            {
                double low = rangeMinPercent * 255 / 100.0;
                double high = rangeMaxPercent * 255 / 100.0;
                int first = (int)startColor - 1;
                int last = (int)endColor - 1;
                for (var level = 0; level < 256; level++)
                {
                    var share = high > low ? Math.Max(0, Math.Min(1, (level - low) / (high - low))) : level >= high ? 1 : 0;
                    var position = first + share * (last - first);
                    var below = (int)Math.Floor(position);
                    var above = Math.Min(Colors.GetLength(0) - 1, below + 1);
                    var weight = position - below;
                    for (var channel = 0; channel < 3; channel++)
                        palette[level, channel] = (byte)Math.Round(Colors[below, channel] * (1 - weight) + Colors[above, channel] * weight);
                }
            }

            var heatmap = new ManagedImage(sourceImage.Width, sourceImage.Height, sourceImage.OffsetX, sourceImage.OffsetY, PixelFormatEnums.RGB8, null);
            var source = sourceImage.NativeData;
            var destination = heatmap.NativeData;
            var pixels = (long)sourceImage.Width * sourceImage.Height;
            for (long i = 0; i < pixels; i++)
            {
                var level = source[i];
                destination[i * 3] = palette[level, 0];
                destination[i * 3 + 1] = palette[level, 1];
                destination[i * 3 + 2] = palette[level, 2];
            }
            return heatmap;
        }
    }
}
