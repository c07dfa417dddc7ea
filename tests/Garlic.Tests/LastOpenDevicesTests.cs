/*
 * Reads a saved window layout with LastOpenDevices.DeserializeNoThrow and writes it back with both
 * JsonConvert and Serialize. It checks that every view, window setting, device and the theme
 * survive the round trip, and covers the unreadable and absent cases.
 */
using System.Linq;
using Garlic.UserPreferences;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// The state a closing program saves (App.SaveCurrentViewAsLast writes LastOpenDevices with
/// JsonConvert) and the next start reads back (LastOpenDevices.DeserializeNoThrow).
/// </summary>
public class LastOpenDevicesTests
{
    /// <summary>
    /// Three views of different kinds, each naming its kind in Type, which the round trip must
    /// keep; WindowSize carries the window's placement fields.
    /// </summary>
    const string SavedState = @"{
  ""LastViews"": [
    { ""Type"": ""SingleDeviceFullControlTabPersister"", ""SerialNumber"": ""T1"", ""MotorsPanelWidth"": 250.5,
      ""InfoView"": { ""ShowPresets"": false, ""ShowRecentWavelengths"": true, ""ShowSavedMotorPositions"": false, ""ShowPowerMeters"": true },
      ""WindowIndex"": 0, ""WindowSize"": { ""length"": 44, ""flags"": 0, ""showCmd"": 3, ""normalPosition"": { ""Left"": 10, ""Top"": 20, ""Right"": 810, ""Bottom"": 620 } } },
    { ""Type"": ""MultipleDevicesTabPersister"", ""SerialNumbers"": [ ""T2"", ""T3"" ], ""WindowIndex"": 1 },
    { ""Type"": ""SingleDeviceMiniWindowPersister"", ""SerialNumber"": ""T2"", ""WindowStaysOnTop"": true }
  ],
  ""ApplicationWideAccent"": ""Dark.Teal""
}";

    [Fact]
    public void SavedView_IsRestoredWithEveryWindowTabAndDevice()
    {
        var restored = LastOpenDevices.DeserializeNoThrow(SavedState);
        // Serial numbers follow the view order, with the multi-device tab adding both of its own,
        // so T2 appears twice because two views show it.
        Assert.Equal(new[] { "T1", "T2", "T3", "T2" }, restored.AllSerialNumbers);

        var savedAgain = JsonConvert.SerializeObject(restored, Formatting.Indented);
        var restoredAgain = LastOpenDevices.DeserializeNoThrow(savedAgain);
        Assert.Equal(restored.AllSerialNumbers, restoredAgain.AllSerialNumbers);
        // Serialize must produce exactly the text that JsonConvert writes with indented
        // formatting.
        Assert.Equal(savedAgain, restoredAgain.Serialize());

        var views = JObject.Parse(savedAgain)["LastViews"];
        Assert.Equal(new[] { "T2", "T3" }, views[1]["SerialNumbers"].Select(x => (string)x));
        Assert.Equal(new[] { "SingleDeviceFullControlTabPersister", "MultipleDevicesTabPersister", "SingleDeviceMiniWindowPersister" },
            views.Select(x => (string)x["Type"]));
        var fullTab = views[0];
        // Spot checks that numbers, booleans and nested objects each survive the round trip.
        Assert.Equal(250.5, (double)fullTab["MotorsPanelWidth"]);
        Assert.False((bool)fullTab["InfoView"]["ShowPresets"]);
        Assert.False((bool)fullTab["InfoView"]["ShowSavedMotorPositions"]);
        Assert.Equal(3, (int)fullTab["WindowSize"]["showCmd"]);
        Assert.Equal(810, (int)fullTab["WindowSize"]["normalPosition"]["Right"]);
        Assert.Equal(1, (int)views[1]["WindowIndex"]);
        Assert.True((bool)views[2]["WindowStaysOnTop"]);
    }

    [Fact]
    public void Theme_IsRememberedWithTheView()
    {
        var savedAgain = LastOpenDevices.DeserializeNoThrow(SavedState).Serialize();
        Assert.Equal("Dark.Teal", (string)JObject.Parse(savedAgain)["ApplicationWideAccent"]);
    }

    [Fact]
    public void UnreadableState_GivesAnEmptyState()
    {
        // Text that is not JSON gives an empty state rather than an exception.
        Assert.Empty(LastOpenDevices.DeserializeNoThrow("{ not json").AllSerialNumbers);
    }

    [Fact]
    public void NoSavedState_OpensOneUnconnectedDeviceTab()
    {
        // The default state is serialized and parsed so the check sees what would be saved: one
        // full-control tab with the invalid serial number, in window 0.
        var state = JObject.Parse(LastOpenDevices.GetDefaultEmptyState().Serialize());
        var view = Assert.Single(state["LastViews"]);
        Assert.Equal("SingleDeviceFullControlTabPersister", (string)view["Type"]);
        Assert.Equal(Garlic.ServicesProvider.InvalidSerialNumber, (string)view["SerialNumber"]);
        Assert.Equal(0, (int)view["WindowIndex"]);
    }
}
