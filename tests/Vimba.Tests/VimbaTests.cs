using System.Threading.Tasks;
using EvmeVia.Cameras;
using EvmeVia.Cameras.AlliedVision.Vimba;
using EvmeVia.Cameras.Models;
using Xunit;

// One class, so tests sharing the driver's static Vimba system and its one simulated camera run one at a time.
public class VimbaTests
{
    [Fact]
    public async Task ListsOpensConfiguresAndAcquires()
    {
        var info = Assert.Single(VimbaCamera.GetCameras());
        Assert.False(info.IsLocked);
        using (var camera = CameraFactory.GetCamera(info))
        {
            // Offsets round down to the camera's increment (100 -> 96), exposure goes in as microseconds,
            // the throughput is clamped to the camera's minimum, binning 2 halves the sensor.
            camera.Initialize(new DeviceConfiguration { IsROIEnabled = true, ROIStartX = 100, ROIEndX = 420, ROIStartY = 50, ROIEndY = 290, ExposureTimeMs = 2.5, Gain = 6, DeviceThroughtPut = 500, PixelBinning = 2 });
            Assert.True(camera.IsConnected);
            Assert.True(VimbaCamera.GetCameras()[0].IsLocked);
            Assert.Equal(new[] { 96, 50, 320, 240, 2, 728, 544 }, new[] { camera.OffsetX, camera.OffsetY, camera.Width, camera.Height, camera.PixelBinning, camera.MaxWidth, camera.MaxHeight });
            Assert.Equal(new double[] { 2500, 6, 14, 1000 }, new[] { camera.Exposure, camera.Gain, camera.ExposureRangeMin, camera.DataThroughput });

            Assert.True(await camera.StartAcquisitionAsync());
            CameraFrame frame = null;
            for (int i = 0; i < 300 && (frame = camera.GetLastFrame(0)) == null; i++)
                await Task.Delay(10);
            Assert.True(await camera.StopAcquisitionAsync());
            Assert.False(camera.IsAcquiring);
            // The 320 x 240 payload is held in a buffer of at least 100 * 850 + 5000 bytes; the spot is in the ROI.
            Assert.NotNull(frame);
            Assert.Equal(90000, frame.Data.Length);
            Assert.True(frame.IsComplete && frame.RangeMax > 100);
        }
        Assert.False(VimbaCamera.GetCameras()[0].IsLocked);
        // Cleaning up shuts the system down; the next listing starts it again.
        VimbaCamera.CleanUp();
        Assert.Single(VimbaCamera.GetCameras());
    }

    [Fact]
    public async Task ErrorPaths()
    {
        var info = VimbaCamera.GetCameras()[0];
        using (var missing = VimbaCamera.GetCamera(new CameraInfo { Vendor = "Allied Vision", Model = "none", SerialNumber = "none", Id = "DEV_none" }))
        {
            missing.Initialize();
            Assert.False(missing.IsConnected);
            Assert.False(await missing.StartAcquisitionAsync());
        }

        // A ROI past the sensor edge and binning above 8 are refused: the camera keeps its full frame.
        using (var camera = VimbaCamera.GetCamera(info))
        {
            camera.Initialize(new DeviceConfiguration { IsROIEnabled = true, ROIStartX = 100, ROIEndX = 2000, ROIStartY = 50, ROIEndY = 290, ExposureTimeMs = 5, PixelBinning = 9 });
            Assert.True(camera.IsConnected);
            Assert.Equal(new[] { 0, 0, 1456, 1088, 1 }, new[] { camera.OffsetX, camera.OffsetY, camera.Width, camera.Height, camera.PixelBinning });
            Assert.Equal(new double[] { 0, 1456 }, new[] { camera.RoiSettings.StartX, camera.RoiSettings.EndX });
            camera.DeInitialize();
        }
    }
}
