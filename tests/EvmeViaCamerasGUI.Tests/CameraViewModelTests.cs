/*
 * Drives the camera view model with dummy cameras. It checks that the model lists cameras, takes a
 * given camera, starts acquisition from a configuration, profiles the beam and writes log files,
 * and that it refuses a null configuration or a camera whose lock another instance already holds.
 * The helpers wait by polling, prepare empty folders, and read log files that the logger still has
 * open for writing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeVia.Cameras;
using EvmeVia.Cameras.Dummy;
using EvmeVia.Cameras.GUI;
using EvmeVia.Cameras.GUI.Beamprofiler2;
using EvmeVia.Cameras.Models;
using Xunit;

public class CameraViewModelTests
{
    // Colour maps by name only: their palettes are WPF objects.
    static CameraViewModel NewViewModel() =>
        new CameraViewModel(new[] { typeof(DummyCamera) }, new[] { "Default", "Viridis" }.Select(n => new HeatmapColorMap { Name = n }));

    // An own serial number, so the lock file is not shared with other test runs.
    static ICamera NewCamera(string serial) =>
        CameraFactory.GetCamera(new CameraInfo { Vendor = "DemoVendor", Model = "Dummy Camera", SerialNumber = serial, Type = typeof(DummyCamera) });

    /// <summary>
    /// Polls up to 500 times at 20 ms each, about 10 s, then asserts the condition once more so
    /// that a timeout shows as a failed assertion.
    /// </summary>
    static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++) Thread.Sleep(20);
        Assert.True(condition());
    }

    /// <summary>
    /// Deletes and recreates the folder under the test's base directory, so every run starts with
    /// it empty.
    /// </summary>
    static string Dir(string name)
    {
        var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tmp", name);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        return Directory.CreateDirectory(dir).FullName;
    }

    static double LastLogged(string root, string name)
    {
        // Log path: root, then the alias Cam1 set by the test, then the current year-month and day
        // folders, then name.txt.
        var file = Path.Combine(root, "Cam1", DateTime.Now.ToString("yyyy-MM"), DateTime.Now.ToString("dd"), name + ".txt");
        string[] lines = null;
        // The lambda stores the lines it read, so the read that satisfied the wait is the one
        // parsed. The value is the third comma-separated field of the last line, parsed with the
        // invariant culture.
        WaitFor(() => File.Exists(file) && (lines = Read(file)).Length > 0);
        return double.Parse(lines.Last().Split(',')[2], CultureInfo.InvariantCulture);
    }

    // the logger keeps the file open for writing
    static string[] Read(string file)
    {
        // FileShare.ReadWrite is needed to open a file that another stream still holds open for
        // writing.
        using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public async Task ListsConnectsProfilesAndLogs()
    {
        var root = Dir("logs");
        using (var camera = NewCamera("VM1"))
        using (var vm = NewViewModel())
        {
            // The camera list fills in the background, so the test waits for it.
            WaitFor(() => vm.CameraInfoList.Any(c => c.Model == "Dummy Camera"));
            vm.SelectedCameraInfo = vm.CameraInfoList[0];
            vm.Camera = camera;
            vm.BeamProfiler.IsEnabled = true;
            vm.Alias = "Cam1";
            vm.TargetX = 100;
            vm.DataLogging.LogsFolder = root;
            // The configuration asks for the Power function of order 3 and the Viridis map; both
            // are checked after start.
            var config = new CameraConfiguration { BeamProfilerConfiguration = new BeamProfilerConfiguration { RecalculationFunction = "Power", FunctionOrder = 3, PreferedHeatmap = "Viridis", FrameLimit = 50, IsFrameLimitEnabled = true } };

            // Returns true once the camera connects and acquisition runs.
            Assert.True(await vm.StartAcquisitionAsync(config));
            // Waiting for a frame id above 1 means frames have been processed and profiled before
            // logging is switched on.
            WaitFor(() => vm.LastFrameID > 1);
            vm.DataLogging.IsEnabled = true;
            Assert.True(camera.IsConnected);
            // 600 is the dummy image width.
            Assert.Equal(600, (double)vm.SharedXVisibleRange.Max);
            Assert.Equal("Viridis", vm.SelectedColorMap.Name);
            Assert.Equal(3, ((PowerRecalculationFunction)vm.RecalculationSettings.SelectedFunction).Order);
            // the dummy's wide beam is cut by the image edge, so its centre comes out a few pixels off
            var meanX = vm.BeamProfiler.MeanX;
            Assert.Equal(200, meanX, 5.0);
            Assert.Equal(200, vm.BeamProfiler.MeanY, 5.0);
            Assert.Equal(255, vm.Image[200, 200]);

            // noise-free frames give the same values every time; 0.01 mm per pixel for the dummy's 10 um pixels
            Assert.Equal(meanX * 0.01, LastLogged(root, "BeamPositionX"), 9);
            // Worked example: with meanX 198 the logged position is 1.98 mm, and the delta from
            // TargetX 100 is (198 - 100) * 0.01 = 0.98 mm.
            Assert.Equal((meanX - 100) * 0.01, LastLogged(root, "BeamPositionDeltaX"), 9);
            Assert.Equal(vm.BeamProfiler.TotalPower, LastLogged(root, "BeamPower"), 6);
        }
    }

    [Fact]
    public async Task RefusesMissingAndLockedCameras()
    {
        using (var holder = NewCamera("VM2"))
        using (var camera = NewCamera("VM2"))
        using (var vm = NewViewModel())
        {
            // A null configuration gives false.
            Assert.False(await vm.StartAcquisitionAsync(null));
            // Initializing the holder first takes the lock for serial VM2, so the second camera
            // with that serial cannot connect and start fails.
            holder.Initialize();
            vm.Camera = camera;
            Assert.False(await vm.StartAcquisitionAsync(new CameraConfiguration()));
            Assert.False(camera.IsConnected);

            // a missing logs folder switches logging off
            vm.DataLogging.LogsFolder = Path.Combine(Dir("none"), "missing");
            vm.DataLogging.IsEnabled = true;
            WaitFor(() => !vm.DataLogging.IsEnabled);
        }
    }

    [Theory]
    [InlineData("None", 100, 100)]
    [InlineData("Pseudologarithm", 0, 0)]
    [InlineData("Pseudologarithm", 15, 128)]
    [InlineData("Pseudologarithm", 255, 255)]
    [InlineData("Power", 128, 64)]
    [InlineData("Power", 255, 255)]
    public void RecalculationFunctions(string name, byte x, byte y)
    {
        // The table pins both ends: 0 stays 0 and 255 stays 255. Power 128 → 64 fits x² / 255
        // (16384 / 255 ≈ 64.3).
        Assert.Equal(y, new RecalculationSettings().Functions.Single(f => f.FriendlyName == name).Calculate(x));
    }
}
