/*
 * Checks the configuration editor: the optical and separation manipulators importing, exporting,
 * converting and sanity-checking devices, CreatorViewModel setting calibration points, the PNG
 * chunk reader and the zip import view model. Each test builds a configuration in memory and gives
 * the manipulator a closure that returns it. Every change the manipulator makes therefore lands in
 * that same object, which the asserts then read directly. Files the tests read are written into a
 * per-instance temporary folder that Dispose removes. EditorDialogs stands in for the user, and
 * its Answer steers the manipulator between refusing and accepting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using FileChunk;
using Garlic;
using Mint.Configuration;
using Mint.OpticalSystem;
using Mint.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Answers every confirmation with Answer and keeps the errors shown.
/// </summary>
class EditorDialogs : IShowDialog
{
    /// <summary>
    /// Read on every confirmation, so a test can flip it between calls; true accepts every
    /// question.
    /// </summary>
    public bool Answer { get; set; } = true;
    /// <summary>
    /// Collects the messages passed to ShowErrorAsync in call order; nothing here clears it.
    /// </summary>
    public List<string> Errors { get; } = new List<string>();

    public Task<bool> AskForConfirmationAsync(string title, string message = "") => Task.FromResult(Answer);
    public Task ShowInformationAsync(string title, string message = "") => Task.FromResult(0);
    /// <summary>
    /// Returning the proposed default text unchanged accepts every prompt with whatever the caller
    /// suggested.
    /// </summary>
    public Task<string> GetUserInputAsync(string title, string message = "", string defaultText = "") => Task.FromResult(defaultText);

    public Task ShowErrorAsync(string message)
    {
        Errors.Add(message);
        return Task.FromResult(0);
    }
}

public class EditorTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder named with eight
    /// hex digits of a fresh Guid and cannot see another test's files.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "GarlicEditor-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    private readonly EditorDialogs dialogs = new EditorDialogs();

    public EditorTests()
    {
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        // The recursive delete also removes subfolders, such as the server tree that the zip test
        // builds.
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Returns the full path because the manipulator methods take paths, not text.
    /// </summary>
    private string Write(string name, string text)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Single() throws unless the configuration holds exactly one device with exactly one
    /// interaction, so this only works before a test adds more.
    /// </summary>
    private static Interaction Signal(OpticalDevicesConfiguration configuration) => configuration.OpticalDevices.Single().Interactions.Single();

    [Fact]
    public async Task InteractionFiles_GoToTheDeviceTheirTypeNames()
    {
        // The asserts below expect Device.Optical to give a device with index 0 that holds one SIG
        // interaction.
        var configuration = Device.Optical("Calibration");
        var manipulator = new OpticalConfigurationManipulator(() => configuration, dialogs);

        // The third path is never written, so the call must pass over a missing file without
        // throwing, and the asserts show that it added nothing.
        await manipulator.AddInteractionsFromFilesAsync(new[]
        {
            Write("shg.interaction", JsonConvert.SerializeObject(new Interaction { Type = "SH-SIG" })),
            Write("idler.interaction", JsonConvert.SerializeObject(new Interaction { Type = "IDL" })),
            Path.Combine(folder, "missing.interaction")
        });

        // SIG comes from Device.Optical and the idler is appended after it, while SH-SIG is
        // expected on a device with index 1 that did not exist before the call.
        Assert.Equal(new[] { "SIG", "IDL" }, configuration.OpticalDevices.Single(d => d.Index == 0).Interactions.Select(d => d.Type));
        Assert.Equal("SH-SIG", configuration.OpticalDevices.Single(d => d.Index == 1).Interactions.Single().Type);
    }

    [Fact]
    public async Task OpticalDeviceFiles_AreAdded_OneOfAnIndexInUseIsMergedOnlyWhenConfirmed()
    {
        var configuration = Device.Optical("Calibration");
        var manipulator = new OpticalConfigurationManipulator(() => configuration, dialogs);
        // Index 1 is new, while index 0 collides with the existing device; that collision is what
        // makes the manipulator ask.
        var second = new OpticalDevice { Index = 1, Title = "SHG" };
        second.Interactions.Add(new Interaction { Type = "SH-SIG" });
        var sameIndex = new OpticalDevice { Index = 0, Title = "Other OPA" };
        sameIndex.Interactions.Add(new Interaction { Type = "IDL" });
        // ToFileText gives the same text an exported file would hold, so the import is tested
        // against the export format.
        string secondFile = Write("shg.opticalDevice", OpticalConfigurationManipulator.ToFileText(second));
        string sameIndexFile = Write("other.opticalDevice", OpticalConfigurationManipulator.ToFileText(sameIndex));

        await manipulator.AddOpticalDevicesFromFilesAsync(new[] { secondFile });
        Assert.Equal("SHG", configuration.OpticalDevices.Single(d => d.Index == 1).Title);

        // Refusing the merge must leave device 0 as it was, with only its SIG interaction.
        dialogs.Answer = false;
        await manipulator.AddOpticalDevicesFromFilesAsync(new[] { sameIndexFile });
        Assert.Equal(new[] { "SIG" }, configuration.OpticalDevices.Single(d => d.Index == 0).Interactions.Select(d => d.Type));

        dialogs.Answer = true;
        await manipulator.AddOpticalDevicesFromFilesAsync(new[] { sameIndexFile });
        // Accepting merges rather than adds: there are still two devices, and IDL is appended
        // after SIG on device 0.
        Assert.Equal(2, configuration.OpticalDevices.Count);
        Assert.Equal(new[] { "SIG", "IDL" }, configuration.OpticalDevices.Single(d => d.Index == 0).Interactions.Select(d => d.Type));
    }

    [Fact]
    public async Task OldCurveFiles_AreConvertedThroughMint_AnUnreadableOneIsSkipped()
    {
        var configuration = new OpticalDevicesConfiguration();
        var manipulator = new OpticalConfigurationManipulator(() => configuration, dialogs);

        // opa.crv is copied to the test output under data. bad.crv has a version line followed by
        // a line that is not a stage, so it cannot be read and must be skipped while the good file
        // is still imported.
        await manipulator.AddOpticalDevicesFromTopas3FilesAsync(new[]
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "opa.crv"),
            Write("bad.crv", "3.0\nNOT A STAGE\n")
        });

        var device = configuration.OpticalDevices.Single();
        Assert.Equal("OPA/NOPA", device.Title);
        var interaction = device.Interactions.Single();
        Assert.Equal("SIG", interaction.Type);
        // Curves may come in any order, so the motor indexes are sorted before they are compared.
        Assert.Equal(new[] { 1, 2 }, interaction.MotorPositionCurves.Select(d => d.MotorIndex).OrderBy(d => d));
    }

    [Fact]
    public void IdlerFromSignal_SwapsTheWavelengths_KeepsThePositions()
    {
        var configuration = Device.Optical("Calibration");
        var manipulator = new OpticalConfigurationManipulator(() => configuration, dialogs);

        // The generated IDL interaction is expected to keep pump 800 as Input and take
        // CalculateDiffFreq of the pump and each signal wavelength as Output. It should also keep
        // the crystal positions, giving 10 and 20 at the idlers that match 1100 and 1600.
        manipulator.GenerateIdlerFromSignalExplicitInteraction(Signal(configuration));

        var idler = configuration.OpticalDevices.Single().Interactions.Single(d => d.Type == "IDL");
        double idlerAt1100 = Interaction.CalculateDiffFreq(800, 1100);
        double idlerAt1600 = Interaction.CalculateDiffFreq(800, 1600);
        Assert.Equal(new[] { idlerAt1100, idlerAt1600 }, idler.InputPoints.Select(d => d.Output));
        Assert.All(idler.InputPoints, d => Assert.Equal(800, d.Input));
        var crystal = idler.MotorPositionCurves.Single();
        Assert.Equal(1, crystal.MotorIndex);
        Assert.Equal(10, crystal.CalculateOutputWithOffset(idlerAt1100), 6);
        Assert.Equal(20, crystal.CalculateOutputWithOffset(idlerAt1600), 6);

        var secondStage = new OpticalDevice { Index = 1 };
        secondStage.Interactions.Add(new Interaction { Type = "SH-SIG" });
        configuration.OpticalDevices.Add(secondStage);
        // Given an interaction that is not a signal, the call must add nothing, neither to its own
        // device nor to device 0, which still holds only SIG and IDL.
        manipulator.GenerateIdlerFromSignalExplicitInteraction(secondStage.Interactions.Single());
        Assert.Single(secondStage.Interactions);
        Assert.Equal(2, configuration.OpticalDevices.Single(d => d.Index == 0).Interactions.Count);
    }

    [Fact]
    public void OpticalSanity_ErrorsStopASetting_PartialCurvesWarn()
    {
        var configuration = Device.Optical("Calibration");
        var manipulator = new OpticalConfigurationManipulator(() => configuration, dialogs);
        // The array lists the motor indexes the device has; a fresh Device.Optical configuration
        // raises neither a warning nor an error.
        Assert.False(manipulator.CheckSanity(new[] { 1, 2 }).HasWarning);

        var signal = Signal(configuration);
        // Motor 2 with points only from 1200 to 1400 covers part of the signal range, which should
        // give a warning but no error.
        var partial = new MotorPositionCurve { MotorIndex = 2 };
        partial.Points.Add(new CurvePoint(5, 1200, CurveFunction.Linear));
        partial.Points.Add(new CurvePoint(6, 1400, CurveFunction.Linear));
        signal.MotorPositionCurves.Add(partial);
        var result = manipulator.CheckSanity(new[] { 1, 2 });
        Assert.True(result.HasWarning);
        Assert.False(result.HasError);

        // Three faults at once: a curve for motor 7 that is not among the given indexes and has no
        // points, plus a second device reusing index 0. Each fault must give its own error item.
        signal.MotorPositionCurves.Add(new MotorPositionCurve { MotorIndex = 7 });
        configuration.OpticalDevices.Add(new OpticalDevice { Index = 0, Title = "Copy" });
        result = manipulator.CheckSanity(new[] { 1, 2 });
        Assert.True(result.HasError);
        Assert.Contains(result.Items, d => d.IsError && d.Description.Contains("2 optical devices have index 0"));
        Assert.Contains(result.Items, d => d.IsError && d.Description.Contains("motor 7, which the device does not have"));
        Assert.Contains(result.Items, d => d.IsError && d.Description.Contains("motor 7 has no points"));
        // With an empty motor list the check against the device's motors must not run, so no "does
        // not have" item appears.
        Assert.DoesNotContain(manipulator.CheckSanity(new int[0]).Items, d => d.Description.Contains("does not have"));
    }

    [Fact]
    public void SeparationSanity_ChecksTheImagesTheDeviceHolds()
    {
        var configuration = new SeparationDevicesConfiguration();
        var manipulator = new SeparationConfigurationManipulator(() => configuration, dialogs);
        // Each new empty device takes the next index, 0 and then 1.
        manipulator.AddNewEmptySeparationDevice();
        manipulator.AddNewEmptySeparationDevice();
        Assert.Equal(new[] { 0, 1 }, configuration.SeparationDevices.Select(d => d.Index));

        var messenger = new SeparationMessenger { Index = 0, Title = "Filter" };
        // The point names filter.png, and the array passed to CheckSanity is the list of images
        // the configuration holds.
        messenger.Points.Add(new SeparationCurveMessagePoint { Input = new Mint.Abstractions.Generic.DoubleRange(1100, 1600), Interaction = "SIG", Image = "filter.png" });
        configuration.SeparationDevices[0].Messengers.Add(messenger);

        Assert.False(manipulator.CheckSanity(new[] { "filter.png" }).HasWarning);
        // A messenger image missing from that list is only a warning.
        var result = manipulator.CheckSanity(new[] { "other.png" });
        Assert.True(result.HasWarning);
        Assert.False(result.HasError);

        // Two separation devices with index 0 is an error even when the image is present.
        configuration.SeparationDevices[1].Index = 0;
        Assert.True(manipulator.CheckSanity(new[] { "filter.png" }).HasError);
    }

    [Fact]
    public async Task ExportedDevices_ImportBackTheSame()
    {
        var configuration = Device.Optical("Calibration");
        var device = configuration.OpticalDevices.Single();
        // The exported text is imported into an empty configuration and both devices are compared
        // as JSON, so any property lost on the way fails the test.
        string text = OpticalConfigurationManipulator.ToFileText(device);
        var imported = new OpticalDevicesConfiguration();
        await new OpticalConfigurationManipulator(() => imported, dialogs).AddOpticalDevicesFromFilesAsync(new[] { Write("opa.opticalDevice", text) });
        Assert.Equal(JsonConvert.SerializeObject(device), JsonConvert.SerializeObject(imported.OpticalDevices.Single()));
        // DeviceLotMaker reads the same exported text and must find the device title in it.
        Assert.Equal("OPA", new DeviceLotMaker().LotTheDevice(text).Title);

        var separation = new SeparationDevice { Index = 2, Title = "Filters" };
        separation.MotorPositionCurves.Add(new SeparationMotorPositionCurve { Index = 1, MotorTitle = "Motor 1" });
        string separationText = SeparationConfigurationManipulator.ToFileText(separation);
        var importedSeparation = new SeparationDevicesConfiguration();
        // The separation round trip follows the same path, with a device carrying one motor curve
        // and a file named after its index.
        await new SeparationConfigurationManipulator(() => importedSeparation, dialogs).AddSeparationDevicesFromFilesAsync(new[] { Write("sep_2.separationDevice", separationText) });
        Assert.Equal(JsonConvert.SerializeObject(separation), JsonConvert.SerializeObject(importedSeparation.SeparationDevices.Single()));
    }

    [Fact]
    public void StepMotorCurve_BecomesSeparationPositions_ASmoothOneDoesNot()
    {
        var optical = Device.Optical("Calibration");
        var separation = new SeparationDevicesConfiguration();
        var manipulator = new SeparationConfigurationManipulator(() => separation, dialogs);
        var signal = Signal(optical);

        // The crystal curve of Device.Optical is not a step curve, so conversion must return false
        // and add no separation device; the second argument is null in both calls.
        Assert.False(manipulator.ConvertMotorCurveToSeparation(signal.MotorPositionCurves.Single(), null));
        Assert.Empty(separation.SeparationDevices);

        var filter = new MotorPositionCurve { MotorIndex = 2, MotorTitle = "Filter" };
        // Points with CurveFunction.None make a step curve, which is the kind that can become
        // separation positions.
        filter.Points.Add(new CurvePoint(3, 1100, CurveFunction.None));
        filter.Points.Add(new CurvePoint(4, 1300, CurveFunction.None));
        signal.MotorPositionCurves.Add(filter);
        Assert.True(manipulator.ConvertMotorCurveToSeparation(filter, null));
        var curve = separation.SeparationDevices.Single().MotorPositionCurves.Single();
        // The separation curve takes its Index from MotorIndex 2 and keeps both points, each
        // tagged with SIG, the type of the interaction that owns the curve.
        Assert.Equal(2, curve.Index);
        Assert.Equal(2, curve.Points.Count);
        Assert.All(curve.Points, d => Assert.Equal("SIG", d.InteractionType));
    }

    [Fact]
    public void Creator_SetsThePresentPositionsAtTheWavelength_ReplacingAPointThere()
    {
        var configuration = Device.Optical("Calibration");
        var signal = Signal(configuration);
        var crystal = signal.MotorPositionCurves.Single();
        crystal.Offset = 1;
        // Both SIG and NON-SIG resolve to the signal interaction. SH-SIG, which no interaction
        // here has, gives null.
        Assert.Same(signal, CreatorViewModel.FindOutputInteraction(configuration, "SIG"));
        Assert.Same(signal, CreatorViewModel.FindOutputInteraction(configuration, "NON-SIG"));
        Assert.Null(CreatorViewModel.FindOutputInteraction(configuration, "SH-SIG"));

        // The callback gives a position only for motor 1. The result counts the motors that got a
        // point, here 1, and the new Linear point at 1350 joins the two existing ones.
        Assert.Equal(1, CreatorViewModel.SetCalibrationPoint(signal, 1350, index => index == 1 ? 17.0 : (double?)null));
        Assert.Equal(3, crystal.Points.Count);
        Assert.Equal(17, crystal.CalculateOutputWithOffset(1350), 6);
        Assert.Equal(CurveFunction.Linear, crystal.Points.Single(d => d.Input == 1350).Function);

        // 1350.01 reuses the point at 1350 instead of adding one: the count stays 3 and the point
        // keeps input 1350, with stored output 17 after a position of 18 under offset 1.
        CreatorViewModel.SetCalibrationPoint(signal, 1350.01, index => 18.0);
        Assert.Equal(3, crystal.Points.Count);
        Assert.Equal(17, crystal.Points.Single(d => d.Input == 1350).Output);

        // When the callback gives no position for any motor, nothing is set and the result is 0.
        Assert.Equal(0, CreatorViewModel.SetCalibrationPoint(signal, 1400, index => null));
    }

    [Fact]
    public void PowerScannerDataInAPng_IsReadFromItsChunk()
    {
        // A small JSON object with an Interactions array, which the reader must return as a
        // JObject.
        byte[] json = Encoding.UTF8.GetBytes("{\"Interactions\":[]}");
        var png = new MemoryStream();
        // The leading eight bytes are followed by a header chunk, the psPD chunk and an end chunk,
        // so the reader has to walk chunk by chunk to find psPD.
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
        WriteChunk(png, "IHDR", new byte[13]);
        WriteChunk(png, "psPD", json);
        WriteChunk(png, "IEND", new byte[0]);
        string path = Path.Combine(folder, "scan.png");
        File.WriteAllBytes(path, png.ToArray());

        // An absent chunk type and a file that is not a PNG both give null rather than throwing.
        Assert.NotNull(FileChunkHelper.TryDeserializeChunkFromFile<JObject>(path, "psPD")["Interactions"]);
        Assert.Null(FileChunkHelper.TryDeserializeChunkFromFile<JObject>(path, "abCD"));
        Assert.Null(FileChunkHelper.TryDeserializeChunkFromFile<JObject>(Write("not.png", "{}"), "psPD"));
    }

    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        // BitConverter uses the host's byte order, so reversing gives the big-endian length that
        // PNG chunks store on a little-endian host.
        byte[] length = BitConverter.GetBytes(data.Length);
        Array.Reverse(length);
        stream.Write(length, 0, 4);
        // A chunk type is four ASCII characters, so exactly four bytes are written.
        stream.Write(Encoding.ASCII.GetBytes(type), 0, 4);
        stream.Write(data, 0, data.Length);
        // The CRC field is written as four zero bytes, and the reader is still expected to find
        // the chunk.
        stream.Write(new byte[4], 0, 4);
    }

    [Fact]
    public void ZippedConfiguration_ListsWhatItHolds_TheChoiceGoesToTheCallback()
    {
        // The folders take SelfHostedServer's names so the zip has the layout the import expects;
        // only the configuration folder is archived.
        string configurationFolder = Path.Combine(folder, "server", SelfHostedServer.ConfigurationFolderName);
        string settingsFolder = Path.Combine(folder, "server", SelfHostedServer.SettingsFolderName);
        // The asserts expect these T1 settings to yield an optical configuration named
        // Calibration, marked active, together with motors 1 and 2.
        Device.WriteSettings(settingsFolder, "T1");
        var separation = new SeparationDevicesConfiguration { Name = "Filters" };
        // One separation configuration named Filters; its GUID does not match
        // ActiveConfigurationGUID, so its expected name carries no Active suffix.
        Device.Write(settingsFolder, ConfigurationFileNames.Separation, new JObject
        {
            ["ActiveConfigurationGUID"] = "none",
            ["Configurations"] = new JArray(JToken.FromObject(separation))
        });
        Directory.CreateDirectory(Path.Combine(configurationFolder, "Images"));
        // Three arbitrary bytes, because only the picture's name is checked.
        File.WriteAllBytes(Path.Combine(configurationFolder, "Images", "filter.png"), new byte[] { 1, 2, 3 });
        string zip = Path.Combine(folder, "T1_Configuration.zip");
        // CreateFromDirectory stores the folder's contents at the root of the archive, without the
        // folder itself.
        ZipFile.CreateFromDirectory(configurationFolder, zip);

        object chosen = null;
        // The callback gets whatever the user chooses to import, so recording it shows what each
        // command passes on.
        var import = new ImportAnythingFromZipFileViewModel(zip, d => chosen = d);
        import.Setup();

        var optical = import.OpticalDevicesConfiguration.Single();
        Assert.Equal("Calibration (Active)", optical.Name);
        Assert.Equal("Filters", import.SeparationDevicesConfiguration.Single().Name);
        Assert.Equal(new[] { 1, 2 }, import.Motors.Select(d => d.Index));

        import.ImportSelectedItemCommand.Execute(optical.OpticalDevices.Single());
        // Choosing an optical device passes that very instance to the callback.
        Assert.Same(optical.OpticalDevices.Single(), chosen);
        import.ImportAllPicturesCommand.Execute(null);
        // Importing all pictures passes a holder instead, whose Images give each file name as
        // Item1.
        var pictures = Assert.IsType<ImportAnythingFromZipFileViewModel.ImportPicturesHolder>(chosen);
        Assert.Equal("filter.png", pictures.Images.Single().Item1);
    }
}
