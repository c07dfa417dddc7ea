/*
 * Checks OffsetCalibrationCalculator against an in-memory device configuration. That configuration
 * serializes on every write and deserializes on every read, so the calculator never shares an
 * object with the stored copy. Offsets are set and read per stage, wavelength and curve name. The
 * tests check interpolation between points, zero outside them, the shape of the stored interaction
 * and a curve with a null name. PrePositionMap is checked separately for interpolation by key and
 * for surviving a JSON round trip.
 */
using System;
using System.Linq;
using BeamPositioning.Models;
using Mint.OpticalSystem;
using Newtonsoft.Json;
using QuadrantsBeamPositioning.Calibration;
using Xunit;

public class OffsetCalibrationTests
{
    /// <summary>
    /// The device's active optical configuration: each read gives a fresh copy, as the device
    /// server's GetActiveConfiguration does, and each write replaces it.
    /// </summary>
    class DeviceConfiguration : IOffsetCalibrationCalculatorInputs
    {
        /// <summary>
        /// Holds the configuration as JSON text. It starts with two optical devices, with indexes 0
        /// and 1.
        /// </summary>
        string stored;

        /// <summary>
        /// Counts SetOpticalConfiguration calls. The first test expects one per SetOffset.
        /// </summary>
        public int Writes { get; private set; }

        public DeviceConfiguration()
        {
            var configuration = new OpticalDevicesConfiguration();
            configuration.OpticalDevices.Add(new OpticalDevice { Index = 0 });
            configuration.OpticalDevices.Add(new OpticalDevice { Index = 1 });
            stored = JsonConvert.SerializeObject(configuration);
        }

        public OpticalDevicesConfiguration GetOpticalConfiguration() => JsonConvert.DeserializeObject<OpticalDevicesConfiguration>(stored);

        public void SetOpticalConfiguration(OpticalDevicesConfiguration conf)
        {
            stored = JsonConvert.SerializeObject(conf);
            Writes++;
        }
    }

    [Fact]
    public void OffsetCurve_GivesTheStoredOffsetOfEachStageAndWavelength()
    {
        var device = new DeviceConfiguration();
        var calculator = new OffsetCalibrationCalculator(device);

        calculator.SetOffset(1, 800, "Default", Tuple.Create(0.1, -0.2));
        calculator.SetOffset(1, 1000, "Default", Tuple.Create(0.3, 0.2));
        calculator.SetOffset(2, 800, "Default", Tuple.Create(-0.05, 0.07));

        Assert.Equal(Tuple.Create(0.1, -0.2), calculator.GetOffset(1, 800, "Default"));
        Assert.Equal(Tuple.Create(0.3, 0.2), calculator.GetOffset(1, 1000, "Default"));
        Assert.Equal(Tuple.Create(-0.05, 0.07), calculator.GetOffset(2, 800, "Default"));

        // 900 is halfway between 800 and 1000, so each part of its offset must lie between the two
        // stored values.
        var between = calculator.GetOffset(1, 900, "Default");
        Assert.InRange(between.Item1, 0.1, 0.3);
        Assert.InRange(between.Item2, -0.2, 0.2);

        // Outside the stage's points, for a stage without points and for another curve there is
        // no offset.
        Assert.Equal(Tuple.Create(0.0, 0.0), calculator.GetOffset(1, 1200, "Default"));
        Assert.Equal(Tuple.Create(0.0, 0.0), calculator.GetOffset(2, 1000, "Default"));
        Assert.Equal(Tuple.Create(0.0, 0.0), calculator.GetOffset(1, 800, "Other"));
        // Three SetOffset calls give three writes, and the GetOffset reads add none.
        Assert.Equal(3, device.Writes);
    }

    [Fact]
    public void OffsetCurve_IsOneInteractionOfTheLastDeviceWhosePointsAreReplaced()
    {
        var device = new DeviceConfiguration();
        var calculator = new OffsetCalibrationCalculator(device);

        calculator.SetOffset(1, 800, "Default", Tuple.Create(0.1, 0.1));
        // Setting the same stage and wavelength again replaces the earlier point.
        calculator.SetOffset(1, 800, "Default", Tuple.Create(0.4, -0.4));

        var configuration = device.GetOpticalConfiguration();
        var interaction = configuration.AllInteractions.Single();
        Assert.Equal("BMO Default-@", interaction.Type);
        // The single interaction sits on device index 1, the later of the two devices.
        Assert.Same(interaction, configuration.OpticalDevices.Single(d => d.Index == 1).Interactions.Single());
        Assert.Equal(new[] { "X1", "Y1" }, interaction.OtherDevicesOutputCurves.Select(d => d.TargetDeviceSerialNumber));
        Assert.Equal(Tuple.Create(0.4, -0.4), calculator.GetOffset(1, 800, "Default"));
    }

    [Fact]
    public void OffsetCurve_WithoutAName_IsFoundAgain()
    {
        var device = new DeviceConfiguration();
        var calculator = new OffsetCalibrationCalculator(device);

        calculator.SetOffset(1, 800, null, Tuple.Create(0.1, 0.2));
        // A second point with a null name goes into the same interaction, so only one interaction
        // exists.
        calculator.SetOffset(1, 900, null, Tuple.Create(0.1, 0.2));

        Assert.Equal(Tuple.Create(0.1, 0.2), calculator.GetOffset(1, 800, null));
        Assert.Single(device.GetOpticalConfiguration().AllInteractions);
    }

    [Fact]
    public void PrePositions_AreInterpolatedBetweenWavelengthsOfTheirKey()
    {
        var map = new PrePositionMap();
        map.Add(800, "SIG", new DoubleXYPositions { X1 = 1, Y1 = 2, X2 = 3, Y2 = 4, HasSecondMirror = true });
        map.Add(1000, "SIG", new DoubleXYPositions { X1 = 2, Y1 = 4, X2 = 6, Y2 = 8, HasSecondMirror = true });
        map.Add(800, "IDL", new DoubleXYPositions { X1 = -1, Y1 = -2 });

        // 900 is the midpoint of 800 and 1000, so each value is halfway between them: X1 is 1.5
        // from 1 and 2, and Y2 is 6 from 4 and 8.
        var between = map.TryGetBestMatch(900, "SIG");
        Assert.Equal(1.5, between.X1, 6);
        Assert.Equal(3, between.Y1, 6);
        Assert.Equal(4.5, between.X2, 6);
        Assert.Equal(6, between.Y2, 6);
        Assert.True(between.HasSecondMirror);

        // Beyond the last wavelength, the point at 1000 is returned unchanged.
        var beyond = map.TryGetBestMatch(1200, "SIG");
        Assert.Equal(2, beyond.X1);

        var single = map.TryGetBestMatch(800, "IDL");
        Assert.Equal(-1, single.X1);
        Assert.False(single.HasSecondMirror);

        // A key with no points gives null.
        Assert.Null(map.TryGetBestMatch(800, "DFG"));
    }

    [Fact]
    public void PrePositions_SurviveTheSettingsFile()
    {
        var map = new PrePositionMap();
        map.Add(800, "SIG", new DoubleXYPositions { X1 = 1, Y1 = 2, X2 = 3, Y2 = 4, HasSecondMirror = true });
        // A second Add at the same wavelength and key replaces the first, so only one point
        // remains after the round trip.
        map.Add(800, "SIG", new DoubleXYPositions { X1 = 5, Y1 = 6, X2 = 7, Y2 = 8, HasSecondMirror = true });

        var read = JsonConvert.DeserializeObject<PrePositionMap>(JsonConvert.SerializeObject(map));

        var positions = read.TryGetBestMatch(800, "SIG");
        Assert.Equal(5, positions.X1);
        Assert.Equal(8, positions.Y2);
        Assert.True(positions.HasSecondMirror);
        Assert.Single(read.Points["SIG"]);
    }
}
