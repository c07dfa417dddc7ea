/*
 * Drives the camera library against the dummy camera: it opens a camera through the factory,
 * acquires frames on a background task, feeds a frame's bytes and histogram to the beam profiler,
 * and checks exposure, gain, ROI, binning, frame queue and lock handling. Open and Acquire are
 * shared by every test. Each test keeps its camera in a using block, so Dispose releases the lock,
 * which CameraServices checks once its block ends. DummyCamera.SigmaX and SigmaY are static and
 * outlive a test, so every test that profiles the beam sets them before opening.
 */
using System;
using System.Threading.Tasks;
using EvmeVia.Cameras;
using EvmeVia.Cameras.Dummy;
using Xunit;

// One class, so tests sharing the dummy's lock file and static beam run one at a time.
public class CameraTests
{
    /// <summary>
    /// Takes the first camera the dummy reports and builds it through the factory. Initialize is
    /// what connects it and takes its lock: CameraServices finds the lock held right after Open,
    /// and ErrorPaths shows that a second Open of the same camera stays unconnected.
    /// </summary>
    static ICamera Open()
    {
        var camera = CameraFactory.GetCamera(DummyCamera.GetCameras()[0]);
        camera.Initialize();
        return camera;
    }

    static async Task<CameraFrame[]> Acquire(ICamera camera, int count)
    {
        var frames = new CameraFrame[count];
        // StartAcquisitionAsync runs on a pool task and is expected to return only after
        // StopAcquisitionAsync; the Wait below gives it 2 s to do so.
        var run = Task.Run(camera.StartAcquisitionAsync);
        // Polls every 5 ms until GetLastFrame(0) returns a frame. Each call takes that frame off
        // the queue, so the count frames are distinct. There is no timeout here, so a camera that
        // never delivers hangs the test.
        for (int i = 0; i < count; i++)
            while ((frames[i] = camera.GetLastFrame(0)) == null) await Task.Delay(5);
        // Checked before stopping: the camera must still report acquiring while frames arrive.
        Assert.True(camera.IsAcquiring);
        await camera.StopAcquisitionAsync();
        Assert.True(run.Wait(2000));
        return frames;
    }

    // Beam of sigma 50 px along 30 degrees and 25 px across, centred at pixel (200, 200), peak 4 * 50.
    // ISO moments inside a 3-sigma window come out about 3% narrow.
    [Theory]
    [InlineData(0, false, 0.04)]
    [InlineData(1, false, 0.01)]
    [InlineData(0, true, 0.04)]
    [InlineData(1, true, 0.01)]
    public async Task ProfilesSimulatedBeam(int mode, bool roi, double width)
    {
        // These static settings give the beam described above and stay set for later tests.
        DummyCamera.SigmaX = 0.5;
        DummyCamera.SigmaY = 0.25;
        using (var camera = Open())
        {
            // Exposure 4 gives the 4 * 50 = 200 peak that the power check below relies on.
            camera.SetExposure(4);
            var frame = (await Acquire(camera, 1))[0];
            var matrix = new byte[camera.Height, camera.Width];
            // Copies the frame's bytes row by row into a [Height, Width] matrix. This works
            // because Data holds one byte per pixel; BlockCopy throws if Data is longer than the
            // matrix.
            Buffer.BlockCopy(frame.Data, 0, matrix, 0, frame.Data.Length);
            var profiler = new BeamProfiler { CutAlongBeamAxes = true };
            // The index picks a mode from BeamProfilerModes. Index 0 gets a 4% width tolerance so
            // it has room for the 3% narrowing noted above, and index 1 gets 1%.
            profiler.CurrentBeamProfilingMode = profiler.BeamProfilerModes[mode];
            // The window bounds 50, 350, 60 and 340 lie at least 140 px from the centre at (200,
            // 200), which is close to 3 sigma of the 50 px axis.
            if (roi) profiler.CalculateBeamParameters(matrix, frame.Histogram, 50, 350, 60, 340);
            else profiler.CalculateBeamParameters(matrix, frame.Histogram);
            Assert.Equal(200, profiler.MeanX, 0.5);
            Assert.Equal(200, profiler.MeanY, 0.5);
            // The tolerance scales with the width: for example 0.04 allows 50 ± 2 px and 25 ± 1
            // px.
            Assert.Equal(50, profiler.SigmaPrimary, 50 * width);
            Assert.Equal(25, profiler.SigmaSecondary, 25 * width);
            // Pi / 6 is the 30 degree tilt.
            Assert.Equal(Math.PI / 6, profiler.Phi, 0.01);
            // Volume of the 2D Gaussian: 2 pi * 200 * 50 * 25 ≈ 1,570,796. A 3% tolerance allows
            // about ±47,100.
            Assert.Equal(2 * Math.PI * 200 * 50 * 25, profiler.BeamPower, 0.03 * 1.57e6);
            Assert.True(profiler.IsFitReliable);
        }
    }

    // Uniform noise of mean 1 on every pixel is background, which the beam power leaves out.
    [Fact]
    public async Task GaussBeamPowerOverRoiWithoutBackground()
    {
        DummyCamera.SigmaX = 0.5;
        DummyCamera.SigmaY = 0.25;
        using (var camera = Open())
        {
            camera.SetExposure(4);
            // Same beam and exposure as above, with gain 20 added. The power must still match the
            // noise-free value within 3% over the window.
            camera.SetGain(20);
            var frame = (await Acquire(camera, 1))[0];
            var matrix = new byte[camera.Height, camera.Width];
            Buffer.BlockCopy(frame.Data, 0, matrix, 0, frame.Data.Length);
            var profiler = new BeamProfiler();
            profiler.CurrentBeamProfilingMode = profiler.BeamProfilerModes[1];
            profiler.CalculateBeamParameters(matrix, frame.Histogram, 50, 350, 60, 340);
            Assert.Equal(2 * Math.PI * 200 * 50 * 25, profiler.BeamPower, 0.03 * 1.57e6);
        }
    }

    [Fact]
    public async Task CameraServices()
    {
        // Kept so that the lock can be checked after the camera is disposed.
        var info = DummyCamera.GetCameras()[0];
        using (var camera = Open())
        {
            Assert.True(camera.IsConnected && !camera.IsConnecting);
            Assert.True(CameraBase.IsLocked(info.Vendor, info.Model, info.SerialNumber));

            // Exposure is held in microseconds and set in milliseconds inside the range.
            Assert.Equal(new[] { 0.05, 0.5 }, new[] { camera.ExposureMsRangeMin, camera.ExposureMsRangeMax });
            // 0.2 ms lies inside 0.05 to 0.5 ms, while 0.6 ms is above it. Exposure still reads
            // 200 µs afterwards, so the out-of-range value is ignored rather than clamped;
            // clamping would give 500.
            camera.ExposureMs = 0.2;
            camera.ExposureMs = 0.6;
            Assert.Equal(200, camera.Exposure);
            camera.GainExtended = 30;
            Assert.Equal(30, camera.Gain);

            var roi = camera.RoiSettings;
            roi.EndX = 300; roi.StartX = 100; roi.EndY = 250; roi.StartY = 50;
            camera.SetRoi();
            Assert.True(camera.IsRoiEnabled);
            // The reset writes into the same RoiSettings object fetched above. After SetRoi that
            // object spans the full 600 x 400 image, and a full-image ROI does not count as
            // enabled.
            camera.ResetRoiRange();
            camera.SetRoi();
            Assert.Equal(new double[] { 0, 0, 600, 400 }, new[] { roi.StartX, roi.StartY, roi.EndX, roi.EndY });
            Assert.False(camera.IsRoiEnabled);

            // A binning of 2 reads back as 0, so the dummy does not keep it.
            camera.PixelBinningExtended = 2;
            Assert.Equal(0, camera.PixelBinningExtended);

            var frames = await Acquire(camera, 2);
            Assert.False(camera.IsAcquiring);
            // Frame ids increase and each frame has its own Data array, so a later frame does not
            // overwrite an earlier one's buffer.
            Assert.True(frames[1].FrameId > frames[0].FrameId);
            Assert.NotSame(frames[0].Data, frames[1].Data);

            camera.ClearCameraFrameQueue();
            camera.FrameQueueLength = 2;
            // With room for 2 frames, queueing ids 1, 2 and 3 drops 1. GetLastFrame then hands out
            // the oldest remaining frame first (2, then 3), removing each one, and returns null
            // once the queue is empty.
            foreach (var id in new[] { 1, 2, 3 }) camera.QueueCameraFrame(new CameraFrame { FrameId = id });
            Assert.Equal(new long[] { 2, 3 }, new[] { camera.GetLastFrame(0).FrameId, camera.GetLastFrame(0).FrameId });
            Assert.Null(camera.GetLastFrame(0));
        }
        // Dispose released the lock taken by Initialize.
        Assert.False(CameraBase.IsLocked(info.Vendor, info.Model, info.SerialNumber));
    }

    [Fact]
    public void StatisticsGiveLowestAndHighestPixelValue()
    {
        var histogram = new int[256];
        histogram[3] = 7;
        histogram[202] = 52;
        // min and max are the lowest and highest bins with a non-zero count (3 and 202), not the
        // counts 7 and 52.
        CameraUtils.GetStatistics(out _, out _, out uint min, out uint max, out _, out _, histogram);
        Assert.Equal(new uint[] { 3, 202 }, new[] { min, max });
    }

    [Fact]
    public void ErrorPaths()
    {
        // An empty CameraInfo makes the factory return null rather than throw.
        Assert.Null(CameraFactory.GetCamera(new CameraInfo()));
        using (var first = Open())
        using (var second = Open())
        {
            Assert.True(first.IsConnected);
            // The first camera holds the lock, so initializing the same camera a second time
            // leaves it unconnected.
            Assert.False(second.IsConnected);

            var roi = first.RoiSettings;
            // Traced: EndX becomes 300 and StartX 299. StartX -1 then ends as 0, and EndX 1 does
            // not replace 300.
            roi.EndX = 300; roi.StartX = 299; roi.StartX = -1; roi.EndX = 1;
            Assert.Equal(new double[] { 0, 300 }, new[] { roi.StartX, roi.EndX });
            // A queue length of 0 is rejected with an exception.
            Assert.Throws<ArgumentOutOfRangeException>(() => first.FrameQueueLength = 0);
        }
    }
}
