/*
 * ShownDialogs records every dialog's text, answers every confirmation with yes, and returns the
 * default text for input. The test changes the nickname and a motor title on a fresh server, reads
 * the server's configuration history newest first, restores one file from the oldest commit, and
 * then restores all files, checking the history and dialogs after each step.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garlic;
using Xunit;

class ShownDialogs : IShowDialog
{
    /// <summary>
    /// Each entry is the title and message joined by ": ", the message alone for errors, or the
    /// title alone for input.
    /// </summary>
    public List<string> Shown { get; } = new List<string>();

    public Task<bool> AskForConfirmationAsync(string title, string message = "")
    {
        Shown.Add(title + ": " + message);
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
        Shown.Add(title);
        return Task.FromResult(defaultText);
    }
}

[Collection("Device servers")]
public class ConfigurationHistoryTests
{
    [Fact]
    public async Task History_ListsTheServersSaves_AndRestoresChosenFilesOrAll()
    {
        using (var device = await Device.StartAsync())
        {
            var dialogs = new ShownDialogs();
            using (var tools = new SingleTopasMiscToolsViewModel(device.Services, dialogs, null))
            {
                device.Services.GeneralInformationService.SetNickname("Bench");
                device.Services.MotorsService.SetMotorTitle(1, "Crystal");

                tools.GetServerConfSourceControlHistory();
                // Each setter saved its own file as a commit, listed newest first above the
                // server's start.
                Assert.Equal(new[] { "Motors.json saved", "General.json saved", "Server started" }, tools.ConfigurationHistory.Select(d => d.Message));

                // The last entry is the oldest commit, "Server started".
                tools.SelectedCommit = tools.ConfigurationHistory.Last();
                Assert.Equal(new[] { "Settings/General.json", "Settings/Motors.json" }, tools.FilesToRestore.Select(d => d.FileName));
                // The patch removes the current nickname line and adds the empty one, so it is the
                // change a restore would apply.
                Assert.Contains("\n-  \"Nickname\": \"Bench\"\n+  \"Nickname\": \"\"\n", tools.SelectedCommitChanges.Patch);

                tools.RestoreAllFiles = false;
                // Only the first file, General.json, is selected.
                tools.FilesToRestore.First().IsSelected = true;
                await tools.RestoreToCommitFromConfigurationHistoryAsync();
                Assert.StartsWith("Configuration restored", dialogs.Shown.Single());
                Assert.Equal("", device.Services.GeneralInformationService.GetGeneralInformation().Nickname);
                // Motors.json was not selected, so the motor title keeps its change.
                Assert.Equal("Crystal", device.Services.MotorsService.GetMotorTitle(1));

                tools.GetServerConfSourceControlHistory();
                // The restore added its own commit, giving four entries.
                Assert.Equal(4, tools.ConfigurationHistory.Count);
                Assert.StartsWith("Restored Settings/General.json to \"Server started\"", tools.ConfigurationHistory.First().Message);
                tools.SelectedCommit = tools.ConfigurationHistory.Last();
                // Only Motors.json still differs from the oldest commit.
                Assert.Equal(new[] { "Settings/Motors.json" }, tools.FilesToRestore.Select(d => d.FileName));

                tools.RestoreAllFiles = true;
                await tools.RestoreToCommitFromConfigurationHistoryAsync();
                // Restoring all files brings back the title written at start.
                Assert.Equal("Motor 1", device.Services.MotorsService.GetMotorTitle(1));
                tools.GetServerConfSourceControlHistory();
                tools.SelectedCommit = tools.ConfigurationHistory.Last();
                Assert.Empty(tools.FilesToRestore);
                // One information dialog per restore.
                Assert.Equal(2, dialogs.Shown.Count);
            }
        }
    }
}
