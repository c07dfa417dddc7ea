/*
 * Exercises GlobalStuff.Default, a process-wide singleton: its access level, the bus notification
 * sent when the level changes, the folders under its configuration folder and the license flag.
 * Both classes share one xUnit collection, so they never run in parallel and cannot race on that
 * state. Each test resets what it changed, putting the level back to user and the folder back to
 * its previous value.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Garlic;
using SimpleMvvmToolkit;
using Xunit;

[CollectionDefinition("GlobalStuff")]
public class GlobalStuffCollection
{
}

/// <summary>
/// The access level that the tools menu sets and the bus's AccessLevelChanged tells the editor
/// about; each test ends at the user level.
/// </summary>
[Collection("GlobalStuff")]
public class AccessLevelTests
{
    class AccessLevelReceiver : INotifyable
    {
        /// <summary>
        /// Counts bus notifications and keeps the message of the last one, which the tests expect
        /// to be the level's name.
        /// </summary>
        public int Notifications;
        public string LastName;

        public void Notify(string token, object sender, NotificationEventArgs e)
        {
            Notifications++;
            LastName = e.Message;
        }
    }

    [Fact]
    public async Task EmptyPassword_GivesTheUserLevel_AndTellsTheBus()
    {
        // Starting from the user level makes the change below a real change that notifies once.
        GlobalStuff.Default.SetAccesLevelToUser();
        var receiver = new AccessLevelReceiver();
        MessageBus.Default.Register(MessageBusTokens.AccessLevelChanged, receiver);
        GlobalStuff.Default.AccessLevel = GlobalStuff.AdvancedUserLevel;
        Assert.Equal(1, receiver.Notifications);

        // An empty password is accepted and gives level 0, named User, along with a second
        // notification carrying that name.
        Assert.True(await GlobalStuff.Default.TrySetAccessLevelAsync(""));

        Assert.Equal(0, GlobalStuff.Default.AccessLevel);
        Assert.False(GlobalStuff.Default.HasNoLevel);
        Assert.False(GlobalStuff.Default.HasAtLeastLevel50);
        Assert.Equal("User", GlobalStuff.Default.CurrentAccessLevelName);
        Assert.Equal(2, receiver.Notifications);
        Assert.Equal("User", receiver.LastName);
        // Keeps the receiver reachable up to here, so it cannot be collected while the awaits run.
        GC.KeepAlive(receiver);
    }

    [Theory]
    [InlineData("password")]
    [InlineData(" ")]
    public async Task AnyOtherPassword_IsRefused_AndLeavesNoLevel(string password)
    {
        GlobalStuff.Default.SetAccesLevelToUser();
        var changed = 0;
        // Counts only AccessLevel changes; the handler is removed before the asserts so later
        // changes are not counted.
        PropertyChangedEventHandler count = (s, e) => { if (e.PropertyName == nameof(GlobalStuff.AccessLevel)) changed++; };
        GlobalStuff.Default.PropertyChanged += count;

        Assert.False(await GlobalStuff.Default.TrySetAccessLevelAsync(password));

        GlobalStuff.Default.PropertyChanged -= count;
        Assert.True(GlobalStuff.Default.HasNoLevel);
        Assert.True(GlobalStuff.Default.AccessLevel < 0);
        // A refused password changes the level exactly once, to a negative value that means no
        // level; SetAccesLevelToUser then restores a usable level.
        Assert.Equal(1, changed);
        GlobalStuff.Default.SetAccesLevelToUser();
        Assert.False(GlobalStuff.Default.HasNoLevel);
    }

    [Fact]
    public void HigherLevels_AreSetDirectly()
    {
        // Levels above user are set directly, without a password; 50 lies below AdvancedUserLevel
        // and is named by its number.
        GlobalStuff.Default.AccessLevel = 50;
        Assert.True(GlobalStuff.Default.HasAtLeastLevel50);
        Assert.True(GlobalStuff.Default.AccessLevel < GlobalStuff.AdvancedUserLevel);
        Assert.Equal("Level 50", GlobalStuff.Default.CurrentAccessLevelName);
        GlobalStuff.Default.SetAccesLevelToUser();
    }
}

[Collection("GlobalStuff")]
public class GlobalStuffFilesTests : IDisposable
{
    /// <summary>
    /// Saved before the constructor redirects the folder, so Dispose can restore the previous value
    /// for other tests.
    /// </summary>
    readonly string previousFolder = GlobalStuff.ConfigurationFolder;
    readonly string folder = Path.Combine(Path.GetTempPath(), "GarlicConfiguration-" + Guid.NewGuid().ToString("N").Substring(0, 8));

    public GlobalStuffFilesTests()
    {
        GlobalStuff.ConfigurationFolder = folder;
    }

    public void Dispose()
    {
        GlobalStuff.ConfigurationFolder = previousFolder;
        // The folder may not exist if a test never caused it to be made, hence the check.
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
    }

    [Fact]
    public void Folders_AreMadeInsideTheConfigurationFolder()
    {
        // Nothing in the test creates these folders, so they must exist once the properties have
        // been read.
        Assert.True(Directory.Exists(GlobalStuff.ConfigurationFolder));
        Assert.True(Directory.Exists(GlobalStuff.PerDeviceConfigurationFolder));
        Assert.Equal(folder, Path.GetDirectoryName(GlobalStuff.PerDeviceConfigurationFolder));
        Assert.Equal(folder, Path.GetDirectoryName(GlobalStuff.LastRunStateFile));
        Assert.True(Directory.Exists(GlobalStuff.TemporaryFolder));
    }

    [Fact]
    public async Task Deserialize_GivesTheObjectOfValidJson()
    {
        var read = await GlobalStuff.DeserializeObjectShowUserErrorAsync<PerDeviceUserPreferences>("{ \"SerialNumber\": \"T9\", \"WavelengthUnits\": \"Cm1\" }");
        Assert.Equal("T9", read.SerialNumber);
        Assert.Equal(WavelengthUnits.Cm1, read.WavelengthUnits);
    }

    [Fact]
    public void LicenseAgreement_StaysAcceptedUntilAskedForAgain()
    {
        // A fresh folder holds no acceptance file, so the agreement starts unaccepted. Accepting
        // writes LicenseAgreementAccepted, and setting the flag to true again brings the question
        // back.
        Assert.True(GlobalStuff.Default.HasUnAcceptedLicenseAgreement);
        GlobalStuff.Default.HasUnAcceptedLicenseAgreement = false;
        Assert.False(GlobalStuff.Default.HasUnAcceptedLicenseAgreement);
        Assert.True(File.Exists(Path.Combine(folder, "LicenseAgreementAccepted")));
        GlobalStuff.Default.HasUnAcceptedLicenseAgreement = true;
        Assert.True(GlobalStuff.Default.HasUnAcceptedLicenseAgreement);
    }
}
