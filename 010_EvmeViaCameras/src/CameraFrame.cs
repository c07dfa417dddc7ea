/*
 * Holds one camera frame as a raw pixel byte buffer, together with its frame id, timestamp,
 * histogram, value range and pixel statistics. The copy constructor builds a frame that shares no
 * arrays with its source, so either frame can be changed or disposed on its own. Dispose only
 * drops the reference to the pixel buffer and marks the frame disposed.
 */
namespace EvmeVia.Cameras
{
    using System;

    public class CameraFrame : IDisposable
    {
        /// <summary>
        /// Defaults to true, so a frame made with the parameterless constructor counts as complete
        /// until a caller sets otherwise.
        /// </summary>
        public bool IsComplete { get; set; } = true;

        public CameraFrame()
        {
        }

        /// <summary>
        /// Needs a non-null source with a non-null Data array; copying a frame whose Dispose has
        /// run throws, because Data is then null.
        /// </summary>
        public CameraFrame (CameraFrame frame)
        {
            IsComplete = frame.IsComplete;

            Data = new byte[frame.Data.Length];

            this.FrameId = frame.FrameId;
            this.RangeMin = frame.RangeMin;
            this.RangeMax = frame.RangeMax;
            this.PixelValueMean = frame.PixelValueMean;
            this.TimeStamp = frame.TimeStamp;
            // A null histogram stays null, and Clone gives the copy its own histogram array.
            this.Histogram = frame.Histogram == null ? null : (int[])frame.Histogram.Clone();
            this.PixelValueMin = frame.PixelValueMin;
            this.PixelValueMax = frame.PixelValueMax;

            this.FrameId = frame.FrameId;

            // Fills the newly allocated buffer byte by byte, so later writes to either frame's
            // Data do not show in the other.
            for (int i = 0; i < frame.Data.Length; i++)
                Data[i] = frame.Data[i];
        }

        public byte[] Data { get; set; }

        public long FrameId { get; set; }

        public long TimeStamp { get; set; }

        public int[] Histogram { get; set; }

        public int RangeMin { get; set; }

        public int RangeMax { get; set; }

        public int PixelValueMin { get; set; }

        public int PixelValueMax { get; set; }

        public double PixelValueMean { get; set; }

        #region IDisposable

        private bool disposed = false; // To detect redundant calls

        /// <summary>
        /// Disposes the object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases all resource used by this object.
        /// </summary>
        /// <param name="disposing">Whether managed objects should be disposed.</param>
        protected void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                }

                // Runs whether or not disposing is true, and the disposed flag makes a second
                // Dispose call do nothing.
                Data = null;

                disposed = true;
            }
        }

        #endregion IDisposable
    }
}
