/*
 * Converts camera settings between two models. GetConfiguration reads the live state of a
 * CameraPositionProvider into a BeamPositioning CameraConfiguration: the camera device, beam
 * profiler, recalculation settings and set point. ConvertSettingsToCameraConfig turns such a saved
 * configuration into the EvmeVia camera configuration, split into a device part and a beam
 * profiler part. The throughput is divided by 1,000,000 when saved and multiplied back when
 * converted. The two methods hold no state and can be called in any order.
 */
using System.Windows;
using BeamPositioning.Models;
using EvmeVia.Cameras.GUI;
using EvmeVia.Cameras.GUI.Beamprofiler2;
using EvmeVia.Cameras.Models;
using SciChart.Core.Extensions;

namespace QuadrantsBeamPositioning.Detectors.Cameras
{
    internal static class CameraHelper
    {
        /// <summary>
        /// The null-conditional comparison is not true when Camera is null, so the second check is
        /// what catches a missing camera. A missing or disconnected camera yields default.
        /// </summary>
        public static BeamPositioning.Models.CameraConfiguration GetConfiguration(CameraPositionProvider camPosProvider)
        {
            if (camPosProvider.Camera?.IsConnected == false || camPosProvider.Camera == null)
            {
                return default;
            }

            // A set-point coordinate that is NaN is saved as 0. The heatmap is saved by its color
            // map name.
            BeamPositioning.Models.CameraConfiguration confToSave = new BeamPositioning.Models.CameraConfiguration()
            {
                BackgroundLevel = camPosProvider.BeamProfiler.BackgroundOffset,
                Gain = camPosProvider.Camera.Gain,
                IntegrationTimeMs = camPosProvider.Camera.ExposureMs,
                PreferedHeatmapScale = camPosProvider.SelectedColorMap.Name,
                ShowBeamCuts = camPosProvider.ShowBeamCuts,
                TargetX = !camPosProvider.UniversalSetPoint.X.IsNaN() ? camPosProvider.UniversalSetPoint.X : 0,
                TargetY = !camPosProvider.UniversalSetPoint.Y.IsNaN() ? camPosProvider.UniversalSetPoint.Y : 0,
                MaxFrameRate = camPosProvider.FrameRateLimit,
            };
            confToSave.IsTriggerExternal = camPosProvider.Camera.IsExternalTriggerEnabled;
            confToSave.IsFrameLimitEnabled = camPosProvider.IsFrameRateLimitOn;
            confToSave.IsPerformanceModeEnabled = camPosProvider.IsInPerformanceMode;
            confToSave.CutAlongBeamAxes = camPosProvider.BeamProfiler.CutAlongBeamAxes;
            // The function is saved by its friendly name, and the conversion below passes that
            // name on unchanged.
            confToSave.RecalculationFunction = camPosProvider.RecalculationSettings.SelectedFunction.FriendlyName;
            // Scales the throughput down by 1,000,000 for the Mbps field. The conversion
            // multiplies it back.
            confToSave.ThroughPutMbps = camPosProvider.Camera.DataThroughput / 1000000L;

            confToSave.PixelBinning = camPosProvider.Camera.PixelBinning;
            // Saves the order of a PowerRecalculationFunction. Any other function type saves 1.
            confToSave.FunctionOrder = (camPosProvider.RecalculationSettings.SelectedFunction as PowerRecalculationFunction)?.Order ?? 1;

            // The corners are saved even when the ROI is disabled.
            confToSave.ROI = new ROIConfig()
            {
                IsROIEnabled = camPosProvider.Camera.IsRoiEnabled,
                X1 = camPosProvider.Camera.RoiSettings.StartX,
                X2 = camPosProvider.Camera.RoiSettings.EndX,
                Y1 = camPosProvider.Camera.RoiSettings.StartY,
                Y2 = camPosProvider.Camera.RoiSettings.EndY
            };
            return confToSave;
        }

        /// <summary>
        /// Both config and config.ROI must be non-null. The device and beam profiler
        /// sub-configurations are always created new here.
        /// </summary>
        public static EvmeVia.Cameras.Models.CameraConfiguration ConvertSettingsToCameraConfig(BeamPositioning.Models.CameraConfiguration config)
        {
            EvmeVia.Cameras.Models.CameraConfiguration confToSave = new EvmeVia.Cameras.Models.CameraConfiguration();

            confToSave.DeviceConfiguration = new DeviceConfiguration();
            confToSave.BeamProfilerConfiguration = new BeamProfilerConfiguration();

            confToSave.DeviceConfiguration.IsROIEnabled = config.ROI.IsROIEnabled;
            confToSave.DeviceConfiguration.ROIStartX = config.ROI.X1;
            confToSave.DeviceConfiguration.ROIStartY = config.ROI.Y1;
            confToSave.DeviceConfiguration.ROIEndX = config.ROI.X2;
            confToSave.DeviceConfiguration.ROIEndY = config.ROI.Y2;
            confToSave.DeviceConfiguration.ExposureTimeMs = config.IntegrationTimeMs;
            confToSave.DeviceConfiguration.Gain = config.Gain;
            // Auto exposure and auto gain are always turned off in the result, whatever the source
            // camera had.
            confToSave.DeviceConfiguration.IsAutoExposureEnabled = false;
            confToSave.DeviceConfiguration.IsAutoGainEnabled = false;
            confToSave.DeviceConfiguration.IsExternalTriggerEnabled = config.IsTriggerExternal;
            confToSave.DeviceConfiguration.DeviceThroughtPut = config.ThroughPutMbps * 1000000L;
            confToSave.DeviceConfiguration.PixelBinning = config.PixelBinning;

            // The casts to int drop any fractional part, e.g. a frame rate of 29.9 becomes 29. The
            // same applies to the background level below.
            confToSave.BeamProfilerConfiguration.FrameLimit = (int)config.MaxFrameRate;
            confToSave.BeamProfilerConfiguration.IsFrameLimitEnabled = config.IsFrameLimitEnabled;
            confToSave.BeamProfilerConfiguration.IsPerformanceModeEnabled = config.IsPerformanceModeEnabled;
            confToSave.BeamProfilerConfiguration.ShowBeamCuts = config.ShowBeamCuts;
            confToSave.BeamProfilerConfiguration.CutAlongBeamAxes = config.CutAlongBeamAxes;
            confToSave.BeamProfilerConfiguration.RecalculationFunction = config.RecalculationFunction;
            confToSave.BeamProfilerConfiguration.FunctionOrder = config.FunctionOrder;
            confToSave.BeamProfilerConfiguration.PreferedHeatmap = config.PreferedHeatmapScale;
            confToSave.BeamProfilerConfiguration.BackgroundOffset = (int)config.BackgroundLevel;
            return confToSave;
        }
    }
}
