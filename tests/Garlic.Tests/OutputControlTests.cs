/*
 * Checks OutputControlViewModel against a running device server, where setting wavelengths and
 * presets moves the server's motors. It also covers the static helpers that choose interactions,
 * join ranges and convert units. InMemoryPreferences stands in for the per-device preferences
 * file, so a test can read what the view model saved. RecordingDialogs answers every dialog and
 * keeps what was shown, so a test can assert that no message or exactly one appeared.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using Garlic;
using Mint.Abstractions.Generic;
using Mint.OpticalSystem;
using Mint.Services;
using Xunit;

/// <summary>
/// Preferences kept in memory, as the per-device preferences file would keep them.
/// </summary>
class InMemoryPreferences : IDeviceUserPreferencesProvider
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// SaveOutputControlPreferences replaces this object rather than changing it, so a test always
    /// reads the last one saved.
    /// </summary>
    public OutputControlPreferences Output { get; private set; } = new OutputControlPreferences();
    public Dictionary<int, MotorUserPreferences> Motors { get; } = new Dictionary<int, MotorUserPreferences>();

    public MotorUserPreferences GetMotorPreferences(int motorIndex)
    {
        // An unsaved index gets a fresh default object, which is not stored until
        // SaveMotorPreferences is called.
        return Motors.TryGetValue(motorIndex, out var preferences) ? preferences : new MotorUserPreferences { MotorIndex = motorIndex };
    }

    public void SaveMotorPreferences(MotorUserPreferences motorUserPreferences)
    {
        // Saving again for the same motor index replaces the earlier preferences.
        Motors[motorUserPreferences.MotorIndex] = motorUserPreferences;
    }

    public OutputControlPreferences GetOutputControlPreferences() => Output;

    public void SaveOutputControlPreferences(OutputControlPreferences preferences) => Output = preferences;

    private WavelengthUnits units;
    public WavelengthUnits WavelengthUnits
    {
        get => units;
        // Raises PropertyChanged on every set, even when the value stays the same.
        set
        {
            units = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WavelengthUnits)));
        }
    }

    public string DeviceColor { get; set; }

    public void Dispose()
    {
    }
}

/// <summary>
/// Answers every dialog at once and keeps what was shown.
/// </summary>
class RecordingDialogs : IShowDialogExtended
{
    public List<string> Shown { get; } = new List<string>();

    public Task<bool> AskForConfirmationAsync(string title, string message = "")
    {
        Shown.Add(title + ": " + message);
        // Every confirmation is accepted, and its title and message are kept as one entry.
        return Task.FromResult(true);
    }

    public Task ShowInformationAsync(string title, string message = "")
    {
        Shown.Add(title + ": " + message);
        return Task.CompletedTask;
    }

    public Task ShowErrorAsync(string message)
    {
        Shown.Add(message);
        return Task.CompletedTask;
    }

    public Task<string> GetUserInputAsync(string title, string message = "", string defaultText = "")
    {
        // Only the title is kept, and the proposed default is returned as the answer.
        Shown.Add(title);
        return Task.FromResult(defaultText);
    }

    public void ShowErrorOnlyOnceDismissOnNext(string message, string guid)
    {
        // The guid is ignored, so every call is recorded, repeats included.
        Shown.Add(message);
    }
}

/// <summary>
/// Tests in one xUnit collection never run in parallel, so these do not contend for device servers.
/// </summary>
[Collection("Device servers")]
public class OutputControlTests
{
    static BasicInteractionWithPriority Interaction(string type, double from, double to, int priority = 0, bool isSelected = false)
    {
        // Type and BaseType get the same value; priority and selection default to 0 and not
        // selected.
        return new BasicInteractionWithPriority(new BasicInteractionInfo { Type = type, BaseType = type, OutputRange = new DoubleRange(from, to) }) { Priority = priority, IsSelected = isSelected };
    }

    [Fact]
    public async Task Wavelength_SetFromTheOutputView_MovesTheMotorsAndIsFollowed_AnImpossibleOneShowsWhy()
    {
        // Each test starts its own device server, which is disposed when the using block ends.
        using (var device = await Device.StartAsync())
        {
            var preferences = new InMemoryPreferences();
            var dialogs = new RecordingDialogs();
            using (var laser = new LaserControlViewModel(device.Services, preferences))
            using (var output = new OutputControlViewModel(device.Services, preferences, dialogs, laser))
            {
                // Waits until the view model lists Device.Interaction, so the calls below find it.
                Device.WaitUntil(() => output.PossibleInteractions.Any(d => d.Type == Device.Interaction), 10, "interactions");
                // No interaction is selected yet, so this attempt is expected to leave the output
                // undefined.
                output.TargetOutputWavelength = 1350;
                await output.SetTargetOutputWavelengthAsync();
                Assert.True(output.OpticalOutput.IsUndefined);

                // Selecting an interaction is saved at once as the preferred interactions.
                output.PossibleInteractions.Single(d => d.Type == Device.Interaction).IsSelected = true;
                Assert.Equal(new[] { Device.Interaction }, preferences.Output.PreferedInteractions);
                await output.SetTargetOutputWavelengthAsync();
                Assert.Equal(1350, output.OpticalOutput.Wavelength);
                Assert.Equal(Device.Interaction, output.OpticalOutput.Interaction);
                var motors = device.Services.MotorsService;
                // Waits for motor 1 to stop before reading its position, which must be 15 to two
                // decimal places, with no dialog shown.
                Device.WaitUntil(() => !motors.GetMotorIsMoving(1), 20, "arrival");
                Assert.Equal(15, motors.GetAllProperties().Motors.Single(d => d.Index == 1).ActualPositionInUnits, 2);
                Assert.Empty(dialogs.Shown);

                // 3000 nm cannot be reached: the output stays at 1350, exactly one dialog says
                // why, and the preferred interactions are left as they were.
                output.TargetOutputWavelength = 3000;
                await output.SetTargetOutputWavelengthAsync();
                Assert.Equal(1350, output.OpticalOutput.Wavelength);
                Assert.Contains("3000 nm can't be set", Assert.Single(dialogs.Shown));
                Assert.Equal(new[] { Device.Interaction }, preferences.Output.PreferedInteractions);
            }
        }
    }

    [Fact]
    public async Task Presets_CurrentOutputIsSavedAndApplied_WaitingTillTheMotorsStop()
    {
        using (var device = await Device.StartAsync())
        {
            var preferences = new InMemoryPreferences();
            using (var laser = new LaserControlViewModel(device.Services, preferences))
            using (var output = new OutputControlViewModel(device.Services, preferences, new RecordingDialogs(), laser))
            {
                // Before any wavelength is set there is no output to make a preset from.
                Assert.Null(output.GenerateCurrentPreset());
                // Returns only after the move completes, so motor 1 must already be still when the
                // result is checked.
                var set = await output.SetWavelengthAndWaitTillCompletionAsync(new WavelengthDataSingleInteraction(1200, Device.Interaction), default, 30);
                Assert.True(set.IsSuccess);
                Assert.False(device.Services.MotorsService.GetMotorIsMoving(1));
                var current = output.GenerateCurrentPreset();
                Assert.Equal(1200, current.Wavelength);
                // A wavelength that was set directly is not a saved preset.
                Assert.False(current.IsSaved);

                // Saves the present output on the server under the name Short, then finds it by
                // that name.
                device.Services.PresetsService.SaveCurrent("Short");
                var saved = device.Services.PresetsService.GetAll().Single(d => d.Name == "Short");
                Assert.True(output.SetWavelength(new WavelengthDataSingleInteraction(1500, Device.Interaction)).IsSuccess);
                // Applying the saved preset brings back 1200 and marks the output as a preset
                // carrying the saved GUID.
                Assert.True(output.SetPreset(saved).IsSuccess);
                Assert.Equal(1200, output.OpticalOutput.Wavelength);
                Assert.True(output.OpticalOutput.IsPreset);
                Assert.Equal(saved.GUID, output.GenerateCurrentPreset().GUID);

                // While paused under a reason, setting fails; after resuming under the same reason
                // the preset flag still holds until a new wavelength replaces it.
                output.Pause("test");
                Assert.False(output.SetWavelength(new WavelengthDataSingleInteraction(1300, Device.Interaction)).IsSuccess);
                output.Resume("test");
                Assert.True(output.OpticalOutput.IsPreset);
                Assert.True(output.SetWavelength(new WavelengthDataSingleInteraction(1300, Device.Interaction)).IsSuccess);
                Assert.False(output.OpticalOutput.IsPreset);

                // A recent wavelength is recalled as the unsaved preset it was kept as. Under Mono
                // the WCF client names an XML body after its derived type, so the body goes over
                // plain HTTP as the JSON client writes it on Windows.
                var recalled = new MemoryStream();
                // The unsaved 1200 nm preset is written as JSON by the DataContract serializer and
                // posted raw to SetWavelength, which must report success.
                new DataContractJsonSerializer(typeof(WavelengthDataSingleInteraction)).WriteObject(recalled, current);
                Assert.Contains("\"IsSuccess\":true", device.SendRaw("POST", MintServicesPaths.WavelengthControl, "/SetWavelength", Encoding.UTF8.GetString(recalled.ToArray()), "application/json"));
            }
        }
    }

    [Fact]
    public void Interaction_HighestPriorityThatCanGiveTheWavelength_TieKeepsTheOneInUse()
    {
        var possible = new[] { Interaction("SIG", 1100, 1600, 1), Interaction("IDL", 1600, 2600, 1), Interaction("SH-SIG", 550, 800, 2) };
        var checks = new List<WavelengthCalculationResult>
        {
            new WavelengthCalculationResult("", true) { Interaction = "SIG" },
            new WavelengthCalculationResult("", true) { Interaction = "IDL" },
            new WavelengthCalculationResult("out of range", false) { Interaction = "SH-SIG" },
        };
        // Among interactions whose check succeeded, the highest Priority wins. SIG and IDL tie at
        // 1, so the current IDL stays, and with a failing SH-SIG current the result is still IDL.
        Assert.Equal("IDL", OutputControlViewModel.ChooseInteraction(possible, checks, "IDL"));
        Assert.Equal("IDL", OutputControlViewModel.ChooseInteraction(possible, checks, "SH-SIG"));
        checks[2].IsSuccess = true;
        // Once SH-SIG succeeds, its priority 2 beats the others even though IDL is in use.
        Assert.Equal("SH-SIG", OutputControlViewModel.ChooseInteraction(possible, checks, "IDL"));
        // An interaction for indirect use only is never chosen, so the current SIG stays SIG, and
        // with no current interaction the tie gives IDL.
        checks[2].IsForIndirectUseOnly = true;
        Assert.Equal("SIG", OutputControlViewModel.ChooseInteraction(possible, checks, "SIG"));
        Assert.Equal("IDL", OutputControlViewModel.ChooseInteraction(possible, checks, ""));
        // With no checks at all nothing can be chosen, and the result is null.
        Assert.Null(OutputControlViewModel.ChooseInteraction(possible, checks.Take(0), "SIG"));
    }

    [Fact]
    public void GaplessRange_JoinsOverlappingRanges_AndKeepsTheWidest()
    {
        // 1100–1600 and 1600–2600 meet at 1600 and join into 1100–2600, 1500 wide, which beats
        // 300–1000 at 700 wide; the empty range leaves the result unchanged.
        var widest = OutputControlViewModel.CalculateMaxGaplessRange(new[] { new DoubleRange(1100, 1600), new DoubleRange(1600, 2600), new DoubleRange(300, 1000), DoubleRange.EmptyRange });
        Assert.Equal(1100, widest.From);
        Assert.Equal(2600, widest.To);
        // No ranges give an empty range.
        Assert.True(OutputControlViewModel.CalculateMaxGaplessRange(new DoubleRange[0]).IsEmpty);
    }

    [Fact]
    public void WavelengthUnits_NanometersAndWavenumbers()
    {
        // Wavenumber in cm⁻¹ is 10^7 divided by the wavelength in nm: 10^7 / 800 = 12500, and 10^7
        // / 12500 = 800 on the way back.
        Assert.Equal(12500, WavelengthUnits.Cm1.FromNanometers(800), 9);
        Assert.Equal(800, WavelengthUnits.Cm1.ToNanometers(12500), 9);
        Assert.Equal(800, WavelengthUnits.Nm.ToNanometers(800));
    }
}
