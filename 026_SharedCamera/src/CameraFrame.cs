/*
 * Holds one captured camera image as raw bytes, along with per-frame metadata and pixel
 * statistics, and can duplicate an existing frame.
 */
namespace SharedCamera;

public class CameraFrame
{
    public bool IsComplete { get; set; } = true;
    public CameraFrame()
    {
    }

    /// <summary>
    /// Builds the copy with its own Data array, so changing one frame's bytes leaves the other
    /// unchanged. The frame.Data array must not be null.
    /// </summary>
    public CameraFrame(CameraFrame frame)
    {
        IsComplete = frame.IsComplete;
        Data = new byte[frame.Data.Length];
        FrameId = frame.FrameId;
        RangeMin = frame.RangeMin;
        RangeMax = frame.RangeMax;
        PixelValueMean = frame.PixelValueMean;
        FrameId = frame.FrameId;
        for (var i = 0; i < frame.Data.Length; i++)
        {
            Data[i] = frame.Data[i];
        }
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
}
