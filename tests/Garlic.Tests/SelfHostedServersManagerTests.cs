/*
 * Takes one server through SelfHostedServersManager's lifecycle: it is listed, launched,
 * invalidated, revalidated and deleted, each step started through a command. The commands complete
 * in the background, so each step is awaited before asserting. Launch waits on IsRunning after a
 * refresh; the other steps wait until IsWorking turns false. A Dialogs stub approves every
 * confirmation and records its title, so the confirmations can be counted at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garlic;
using Xunit;

[Collection("Device servers")]
public class SelfHostedServersManagerTests
{
    /// <summary>
    /// Confirmations always answer true and record their title. Information and errors are dropped,
    /// and input returns the default text, so no command waits on a user.
    /// </summary>
    class Dialogs : IShowDialog
    {
        public List<string> Questions { get; } = new List<string>();

        public Task<bool> AskForConfirmationAsync(string title, string message = "")
        {
            Questions.Add(title);
            return Task.FromResult(true);
        }

        public Task ShowInformationAsync(string title, string message = "") => Task.CompletedTask;

        public Task ShowErrorAsync(string message) => Task.CompletedTask;

        public Task<string> GetUserInputAsync(string title, string message = "", string defaultText = "") => Task.FromResult(defaultText);
    }

    /// <summary>
    /// A server folder as a launch from a zipped configuration leaves it: the settings and the
    /// server program of the master copy.
    /// </summary>
    static string MakeServer(string serialNumber)
    {
        // Builds the server folder directly. The access file admitting all callers lets the
        // launched server accept connections without authentication.
        var folder = Path.Combine(SelfHostedServer.SelfHostedServerFolder, serialNumber);
        var settings = Path.Combine(folder, SelfHostedServer.SettingsFolderName);
        Device.WriteSettings(settings, serialNumber);
        File.WriteAllText(Path.Combine(settings, SelfHostedServer.AccessControlFileName), "{ \"AllowAll\": true }");
        var master = Path.Combine(SelfHostedServer.SelfHostedServerFolder, SelfHostedServer.MasterCopyFolderName);
        // Copies the master copy's top-level files into the server folder, beside its settings.
        foreach (var file in Directory.EnumerateFiles(master))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }
        return folder;
    }

    [Fact]
    public void Servers_AreListedLaunchedInvalidatedRevalidatedAndDeleted()
    {
        var serialNumber = Device.NewSerialNumber();
        var folder = MakeServer(serialNumber);
        var dialogs = new Dialogs();
        var manager = new SelfHostedServersManager(dialogs);
        // Looks the entry up again at every use, returning null once the server is gone, which the
        // delete check relies on.
        SelfHostedServersManager.SelfHostEntry Entry() => manager.SelfHosts.SingleOrDefault(d => d.SerialNumber == serialNumber);

        Assert.True(manager.HasAnySelfHosts);
        // The master copy's folder sits beside the server folders but is not listed as a server.
        Assert.DoesNotContain(manager.SelfHosts, d => d.SerialNumber == SelfHostedServer.MasterCopyFolderName);
        Assert.False(Entry().IsRunning);
        Assert.False(Entry().IsInvalidated);

        manager.LaunchSelfHostCommand.Execute(Entry());
        // Each poll refreshes the server states before reading IsRunning, since the launch takes
        // time to show.
        Device.WaitUntil(() =>
        {
            manager.RefreshServersStateCommand.Execute(null);
            return Entry().IsRunning;
        }, 60, "The launched server");

        // Invalidating the running server stops it and renames its folder with an underscore
        // prefix.
        manager.ChangeSelfHostValidityCommand.Execute(Entry());
        Device.WaitUntil(() => !manager.IsWorking, 30, "Marking invalid");
        Assert.True(Entry().IsInvalidated);
        Assert.False(Entry().IsRunning);
        Assert.True(Directory.Exists(Path.Combine(SelfHostedServer.SelfHostedServerFolder, "_" + serialNumber)));
        // Invalidated servers are listed after all valid ones: the number of valid entries equals
        // the length of the leading run of valid entries.
        Assert.Equal(manager.SelfHosts.Count(d => !d.IsInvalidated), manager.SelfHosts.TakeWhile(d => !d.IsInvalidated).Count());

        // The same command toggles validity, so running it again restores the server to the ready
        // list.
        manager.ChangeSelfHostValidityCommand.Execute(Entry());
        Device.WaitUntil(() => !manager.IsWorking, 30, "Revalidating");
        Assert.False(Entry().IsInvalidated);
        Assert.Contains(serialNumber, SelfHostedServer.GetReadyServersSerialNumbers());

        manager.DeleteSelfHostCommand.Execute(Entry());
        Device.WaitUntil(() => !manager.IsWorking, 30, "Deleting");
        Assert.Null(Entry());
        Assert.False(Directory.Exists(folder));
        // Exactly one recorded confirmation title contains the serial number.
        Assert.Single(dialogs.Questions, d => d.Contains(serialNumber));
    }
}
