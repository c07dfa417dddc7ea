/*
 * Round-trips optical device configurations through Newtonsoft JSON and checks what survives:
 * edited curve points, ranges, added interactions, named neutral positions, parent links and the
 * content hash. Each test reads a data file from the test output folder, picks the active
 * configuration from its manager, edits it while counting Changed notifications, and compares the
 * reloaded copy with the edited one. Other tests check that the generic Devices list and the typed
 * device lists are one object, which edits raise Changed, and that malformed input is rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mint.Abstractions.Generic;
using Mint.Configuration;
using Mint.OpticalSystem;
using Newtonsoft.Json;
using Xunit;

public class OpticalAndSeparationConfigurationTests
{
    /// <summary>
    /// Test data sits beside the test assembly, so paths are built from the base directory rather
    /// than the working directory.
    /// </summary>
    static string Data(string name) => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name));

    /// <summary>
    /// Serializes and reads back the whole object graph, so a property the JSON settings skip comes
    /// back at its default.
    /// </summary>
    static T SaveAndLoad<T>(T configuration) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(configuration, Formatting.Indented));

    /// <summary>
    /// Single throws when no configuration, or more than one, carries the active GUID, so a data
    /// file without a valid active configuration fails the test here.
    /// </summary>
    static T Active<T>(ConfigurationManager<T> manager) where T : IConfigurationManagerClient<T>
        => manager.GetConfigurations().Single(d => d.GUID == manager.ActiveConfigurationGUID);

    [Fact]
    public void OpticalConfiguration_LoadsChangesSavesAndLoadsBack()
    {
        var manager = JsonConvert.DeserializeObject<ConfigurationManager<OpticalDevicesConfiguration>>(Data(ConfigurationFileNames.Optical));
        var configuration = Active(manager);
        var hashBefore = configuration.CalculateHash();

        // Device index 1 must hold exactly one interaction; it is the SH stage edited below.
        var sh = configuration.OpticalDevices.Single(d => d.Index == 1).Interactions.Single();
        var published = new List<OpticalDevicesConfiguration>();
        // The subscription is disposed before saving, so the round trip's own work stays out of
        // the count; each of the three edits below publishes once.
        using (configuration.Changed.Subscribe<OpticalDevicesConfiguration>(published.Add))
        {
            sh.MotorPositionCurves[0].Points.Add(new CurvePoint(1.5, 700, CurveFunction.Spline));
            sh.ExplicitOutputRange = new DoubleRange(560, 790);
            configuration.AddInteraction(new Interaction { Type = "TH-NON-SIG", Description = "Third" });
        }
        var loaded = Active(SaveAndLoad(manager));

        Assert.Equal(3, published.Count);
        Assert.Equal("1 kHz", loaded.RequiredPumpConfiguration);
        // The added interaction comes last, after the three the file already holds.
        Assert.Equal(new[] { "SIG", "IDL", "SH-@", "TH-NON-SIG" }, loaded.AllInteractions.Select(d => d.Type));
        var loadedSh = loaded.AllInteractions.Single(d => d.Type == "SH-@");
        Assert.Equal(CurveFunction.Spline, loadedSh.MotorPositionCurves[0].Points.Last().Function);
        Assert.Equal(PositionConflictOption.Additive, loadedSh.MotorPositionCurves[1].ConflictOption);
        Assert.Equal(new[] { 560.0, 790.0 }, new[] { loadedSh.OutputRange.From, loadedSh.OutputRange.To });
        Assert.Equal("Park", loaded.OpticalDevices[0].NeutralPositions[1].NamedPosition);
        // The added interaction belongs to device index 2 after loading, so its parent link is
        // restored from the saved data.
        Assert.Equal(2, loaded.AllInteractions.Last().ParentOpticalDevice.Index);
        // Back references are rebuilt on load to the loaded interaction instance itself, not
        // merely an equal one.
        Assert.Same(loadedSh, loadedSh.MotorPositionCurves[0].ParentInteraction);
        // An equal hash after the round trip shows nothing hashed is lost; a hash unlike the one
        // before the edits shows the edits are hashed.
        Assert.Equal(configuration.CalculateHash(), loaded.CalculateHash());
        Assert.NotEqual(hashBefore, loaded.CalculateHash());
    }

    [Fact]
    public void DevicesAndOpticalOrSeparationDevices_AreOneList()
    {
        var opticalDevice = new OpticalDevice { Index = 0, Title = "OPA" };
        var separationDevice = new SeparationDevice { Index = 0, Title = SeparationDevice.GenerateDefaultNameFromIndex(0) };

        // Collection expressions hand Devices one list; the typed views below must expose that
        // same instance.
        var optical = new OpticalDevicesConfiguration { Devices = [opticalDevice] };
        var separation = new SeparationDevicesConfiguration { Devices = [separationDevice] };

        Assert.Same(optical.OpticalDevices, optical.Devices);
        Assert.Same(opticalDevice, optical.OpticalDevices.Single());
        Assert.Same(separationDevice, separation.SeparationDevices.Single());
        // Both views are serialized, yet the device must not be written twice: exactly one comes
        // back.
        Assert.Single(JsonConvert.DeserializeObject<OpticalDevicesConfiguration>(JsonConvert.SerializeObject(optical)).Devices);
    }

    [Fact]
    public void Changed_ReportsStoredDataButNotSelectionOrMotorNamesAlreadyThere()
    {
        var configuration = Active(JsonConvert.DeserializeObject<ConfigurationManager<OpticalDevicesConfiguration>>(Data(ConfigurationFileNames.Optical)));
        var changes = 0;
        // Motor 1 keeps its stored title while every other motor gets "Motor" plus its index, so
        // only curves whose stored title differs count as changes.
        configuration.GetMotorNameFunc = index => index == 1 ? "Crystal" : "Motor " + index;

        using (configuration.Changed.Subscribe<OpticalDevicesConfiguration>(d => changes++))
        {
            // Selecting a point must not raise Changed.
            configuration.AllInteractions.First().MotorPositionCurves[0].Points[0].IsSelected = true;
            configuration.UpdateMotorNames();
        }

        // Crystal keeps its title; Delay (twice) and SH crystal are renamed.
        Assert.Equal(3, changes);
        Assert.Equal("Motor 3", configuration.AllInteractions.Single(d => d.Type == "SH-@").MotorPositionCurves[0].MotorTitle);
    }

    [Fact]
    public void MalformedConfiguration_FailsToLoad()
    {
        // ThrowsAny also accepts the JsonException subclasses Newtonsoft raises for reader and
        // serialization failures.
        Assert.ThrowsAny<JsonException>(() => JsonConvert.DeserializeObject<ConfigurationManager<OpticalDevicesConfiguration>>(Data("OpticalDevicesMalformed.json")));
        // A text value cannot convert to the integer Index.
        Assert.ThrowsAny<JsonException>(() => JsonConvert.DeserializeObject<SeparationDevicesConfiguration>("{ \"SeparationDevices\": [ { \"Index\": \"one\" } ] }"));
        // A tab-separated line holding only a wavelength and an interaction gives null rather than
        // a point.
        Assert.Null(SeparationCurveMessagePoint.FromTabulatedString("900\tSH-IDL"));
    }
}
