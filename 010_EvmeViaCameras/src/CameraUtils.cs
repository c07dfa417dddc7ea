using System.Collections.Generic;

namespace EvmeVia.Cameras
{
    public static class CameraUtils
    {
        /// <summary>
        /// Pixel pitch in micrometres by camera model.
        /// </summary>
        private static readonly Dictionary<string, double> PixelSizes = new Dictionary<string, double>()
        {
            { "Dummy Camera", 10 },
            { "Mako G-131B", 5.3 },
            { "Manta G-235B", 5.86 },
            { "1800 U-158m", 3.45 },
            { "1800 U-240m", 3.45 },
        };

        /// <summary>
        /// Looks the pixel size up by the camera model; an unknown model gives false and 0.
        /// </summary>
        public static bool TryGetPixelSize(CameraInfo cameraInfo, out double pixelSize)
        {
            pixelSize = 0;
            return cameraInfo.Model != null && PixelSizes.TryGetValue(cameraInfo.Model, out pixelSize);
        }

        /// <summary>
        /// Gets statistics for a frame from its gray level histogram.
        /// </summary>
        /// <param name="rangeMin">Lowest occupied histogram bin.</param>
        /// <param name="rangeMax">Highest occupied histogram bin.</param>
        /// <param name="pixelValueMin">Lowest occupied pixel value.</param>
        /// <param name="pixelValueMax">Highest occupied pixel value.</param>
        /// <param name="numPixelValues">Span between the lowest and highest occupied bins.</param>
        /// <param name="pixelValueMean">Mean pixel value.</param>
        /// <param name="Histogram">Gray level Histogram.</param>
        public static void GetStatistics(out uint rangeMin, out uint rangeMax, out uint pixelValueMin, out uint pixelValueMax, out uint numPixelValues, out double pixelValueMean, int[] Histogram)
        {
            rangeMin = 0;
            while (rangeMin < (uint)Histogram.Length - 1 && Histogram[rangeMin] == 0)
                rangeMin++;

            rangeMax = (uint)(Histogram.Length - 1);
            while (Histogram[rangeMax] == 0 && rangeMax > 0)
                rangeMax--;

            pixelValueMin = rangeMin;
            pixelValueMax = rangeMax;
            numPixelValues = rangeMax - rangeMin;

            double pixelCount = 0;
            pixelValueMean = 0;
            for (uint j = rangeMin; j <= rangeMax; j++)
            {
                pixelValueMean += Histogram[j] * j;
                pixelCount += Histogram[j];
            }
            pixelValueMean /= pixelCount;
        }

        /// <summary>
        /// Returns a histogram with 256 bins where the index is the color value and the value is the
        /// number of pixels of this color in the frame; every byte counts as one pixel.
        /// </summary>
        public static int[] Get8BitHistogram(byte[] buffer)
        {
            int[] pixelCountPerPixelValue = new int[256];
            for (int i = 0; i < buffer.Length; i++)
                pixelCountPerPixelValue[buffer[i]]++;
            return pixelCountPerPixelValue;
        }
    }
}
