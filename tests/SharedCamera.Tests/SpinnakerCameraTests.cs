/*
 * Exercises SpinnakerCamera on the single camera that SpinnakerNET's ManagedSystem lists. It
 * covers listing, opening, exposure and gain, frame acquisition through a callback, histogram
 * statistics, and the driver's behaviour when ManagedSystem.SimulatedCamera.Attached is turned
 * off. That flag is static, so tests that clear it set it back in finally, because later tests
 * expect the camera to be there.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvmeVia.Hardware.Valvobex;
using SharedCamera;
using SpinnakerNET;
using Xunit;

public class SpinnakerCameraTests
{
    static SpinnakerCamera Open()
    {
        var camera = new SpinnakerCamera();
        camera.Initialize();
        return camera;
    }

    [Fact]
    public async Task ListsOpensConfiguresAndAcquiresFrames()
    {
        var info = Assert.Single(SpinnakerCamera.GetCameraInfoList());
        Assert.Equal(("Chameleon3 CM3-U3-13Y3M", "Valvobex"), (info.Name, info.Vendor));
        using var camera = new SpinnakerCamera();
        camera.Initialize(info.SerialNumber);
        // The stand-in starts at a 640 x 480 ROI with offsets: opening must reach the full sensor.
        Assert.Equal((true, 1280, 1024, 6.144, 10.0, 1e6), (camera.IsConnected, camera.Width, camera.Height, camera.SensorSizeWidth, camera.MinExposure, camera.MaxExposure));
        camera.SetExposure(5000);
        camera.SetGain(3);
        Assert.Equal((5000.0, 3.0, false), (camera.GetExposure(), camera.GetGain(), camera.GetIsExposureAuto()));

        var frames = new List<CameraFrame>();
        var locked = false;
        var three = new TaskCompletionSource<bool>();
        // Runs once per frame; IsLocked is sampled inside the callback, where the camera must be
        // locked.
        var run = camera.StartAcquisition(() =>
        {
            frames.Add(camera.LastFrame);
            locked = camera.IsLocked();
            if (frames.Count == 3) three.TrySetResult(true);
            return Task.CompletedTask;
        });
        // Up to 5 s for three frames; DeInitCurrentCamera then has to end the run, or await run
        // never returns.
        Assert.Same(three.Task, await Task.WhenAny(three.Task, Task.Delay(5000)));
        camera.DeInitCurrentCamera();
        await run;
        Assert.True(locked);
        Assert.False(camera.IsAcquiring);

        var frame = frames[2];
        Assert.True(frames[1].FrameId < frame.FrameId);
        Assert.Equal(1280 * 1024, frame.Data.Length);
        // Of the brightest pixel's index, index % 1280 is its column and index / 1280 its row.
        var brightest = System.Array.IndexOf(frame.Data, frame.Data.Max());
        Assert.InRange(brightest % 1280, 696, 712);
        Assert.InRange(brightest / 1280, 452, 468);
        // 2 + 180 * (5000 / 10000) * 10^(3 / 20): Mono8, exposure and gain reached the camera.
        Assert.Equal((2, 129), (frame.PixelValueMin, frame.PixelValueMax));
        // The frame's histogram must equal one recomputed from its data, and its occupied range
        // must give the same 2 and 129.
        Assert.Equal(frame.Histogram, camera.Get8BitHistogram(frame.Data));
        camera.GetStatistics(out var rangeMin, out var rangeMax, out _, out _, out _, out _, frame.Histogram);
        Assert.Equal((2u, 129u), (rangeMin, rangeMax));
    }

    [Fact]
    public void StatisticsGiveTheOccupiedValuesAndThePixelMean()
    {
        using var camera = new SpinnakerCamera();
        var histogram = new int[256];
        histogram[5] = 3;
        histogram[7] = 1;
        // The mean is pixel-weighted: (5 × 3 + 7 × 1) / 4 = 5.5. GetStatistics needs no
        // Initialize.
        camera.GetStatistics(out _, out _, out var min, out var max, out var count, out var mean, histogram);
        Assert.Equal((5u, 7u, 3u, 5.5), (min, max, count, mean));
        // An all-zero histogram gives a count of 0.
        camera.GetStatistics(out _, out _, out _, out _, out count, out _, new int[256]);
        Assert.Equal(0u, count);
    }

    [Theory]
    [InlineData(1.0)]
    [InlineData(1e9)]
    public void RejectedExposureBecomesTheMaximum(double exposure)
    {
        using var camera = Open();
        // 1.0 is below MinExposure 10 and 1e9 is above MaxExposure 1e6; both end at the maximum.
        camera.SetExposure(exposure);
        Assert.Equal(1e6, camera.GetExposure());
    }

    [Fact]
    public void NoCameraLeavesTheDriverUnconnectedAndTheListRecovers()
    {
        ManagedSystem.SimulatedCamera.Attached = false;
        try
        {
            Assert.Empty(SpinnakerCamera.GetCameraInfoList());
            using var camera = new SpinnakerCamera();
            // Neither Initialize with a serial number nor without one may throw; the camera stays
            // unconnected and reads exposure 0.
            camera.Initialize("17123456");
            camera.Initialize();
            Assert.False(camera.IsConnected);
            Assert.Equal(0, camera.GetExposure());
        }
        finally
        {
            ManagedSystem.SimulatedCamera.Attached = true;
        }
        Assert.Single(SpinnakerCamera.GetCameraInfoList());
    }

    [Fact]
    public async Task UnpluggingDuringAcquisitionDisconnects()
    {
        using var camera = Open();
        var frames = 0;
        var run = camera.StartAcquisition(() =>
        {
            frames++;
            // Detaches on the first frame, so the run must end by itself and the callback runs
            // only once.
            ManagedSystem.SimulatedCamera.Attached = false;
            return Task.CompletedTask;
        });
        try
        {
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));
        }
        finally
        {
            ManagedSystem.SimulatedCamera.Attached = true;
        }
        Assert.Equal(1, frames);
        Assert.False(camera.IsConnected || camera.IsAcquiring);
    }
}
