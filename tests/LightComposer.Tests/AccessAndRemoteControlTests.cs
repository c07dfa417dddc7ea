/*
 * Checks access levels and the remote-control gate without a device. An empty password gives the
 * user level and any other password is refused. The engineering level comes only from setting
 * AccessLevel directly. While AllowRemoteControl is off, loopback callers may still PUT, and other
 * hosts may only GET.
 */
using LightComposer;
using LightComposer.Configuration;
using LightComposer.Device.Helpers.ExternalProcesses;
using Xunit;

public class AccessAndRemoteControlTests
{
    [Fact]
    public void EmptyPasswordGivesUserLevelAndAnyOtherIsRefused()
    {
        var manager = new AccessLevelManager();
        // The starting level is set before any password is tried.
        manager.SetInitialAccessLevel();

        Assert.True(manager.TrySetAccessLevelAsync("").Result);
        Assert.Equal("User", manager.CurrentAccessLevelName);
        // A refused password leaves the manager below level 100.
        Assert.False(manager.TrySetAccessLevelAsync("secret").Result);
        Assert.False(manager.HasAtLeastLevel100);
    }

    [Fact]
    public void EngineeringLevelIsSetByItsOwnCallAndBackToUserWithEmptyPassword()
    {
        var manager = new AccessLevelManager { AccessLevel = AccessLevelManager.EngineeringLevel };
        Assert.True(manager.HasAtLeastLevel100);
        Assert.Equal("Engineering", manager.CurrentAccessLevelName);

        // A null password is treated like the empty one and drops the manager back below level
        // 100.
        manager.TrySetAccessLevelAsync(null).Wait();
        Assert.False(manager.HasAtLeastLevel100);
    }

    [Fact]
    public void RemoteCommandsAreRefusedWhileRemoteControlIsOff()
    {
        var remoteControl = new RemoteControl { MainConfiguration = new ExtendedOPAConfiguration { AllowRemoteControl = false } };

        // Loopback passes even with remote control off, for PUT as well as GET.
        Assert.True(remoteControl.CheckAllowRemoteControl("127.0.0.1", "PUT"));
        Assert.True(remoteControl.CheckAllowRemoteControl("10.0.0.7", "GET"));
        Assert.False(remoteControl.CheckAllowRemoteControl("10.0.0.7", "PUT"));
        Assert.False(remoteControl.CheckAllowRemoteControl("10.0.0.7", "POST"));

        remoteControl.MainConfiguration.AllowRemoteControl = true;
        // Turning AllowRemoteControl on is read at once by the next check, with no rebuild of
        // RemoteControl.
        Assert.True(remoteControl.CheckAllowRemoteControl("10.0.0.7", "PUT"));
    }
}
