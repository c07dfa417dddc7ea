/*
 * Drives DeleteOldTelemetryDataIfOverSize on a temporary folder seeded with four aged 400-byte
 * .trn files, a large non-.trn file and a large .trn file in a subfolder. Only top-level .trn
 * files count and get deleted, oldest first. After a check a LastCheck file is written, and it
 * blocks further checks until it is more than fifteen days old. A cancelled token stops the trim
 * after one deletion.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.ApplicationInsights.Channel;
using Utils.Telemetry;
using Xunit;

public class TelemetryTests : IDisposable
{
    /// <summary>
    /// Points the initializer at the test folder with a 0.001 MB cap, so a few hundred bytes
    /// already exceed it.
    /// </summary>
    class Setup : TelemetryInitializer
    {
        public string Folder;
        public override string ReleaseKey => "R";
        public override string DevKey => "D";
        public override string TelemetryFolder => Folder;
        protected override double MaxLocalSizeInMB => 0.001;
        public override void CustomTelemetryInitializion(ITelemetry telemetry) { }
    }

    readonly string dir = Path.Combine(Path.GetTempPath(), "tmd" + Guid.NewGuid().ToString("N"));
    readonly Setup setup;

    public TelemetryTests()
    {
        setup = new Setup { Folder = dir };
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        // Neither of these two 5000-byte files is counted or deleted, since one sits in a
        // subfolder and the other lacks the .trn extension.
        File.WriteAllBytes(Path.Combine(dir, "sub", "x.trn"), new byte[5000]);
        File.WriteAllBytes(Path.Combine(dir, "keep.txt"), new byte[5000]);
        // 4 x 400 bytes over a 1048 byte cap: trimming to 786 needs the 3 oldest gone.
        foreach (var (name, age) in new[] { ("a", 2), ("b", 1), ("c", 4), ("d", 3) })
            Age(Write(name + ".trn"), age);
    }

    public void Dispose() => Directory.Delete(dir, true);

    string Write(string name)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllBytes(path, new byte[400]);
        return path;
    }

    static void Age(string path, int days)
    {
        File.SetCreationTimeUtc(path, DateTime.UtcNow.AddDays(-days));
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-days));
    }

    string[] Left() => Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray();

    [Fact]
    public void TrimsOldestTrnFilesThenWaitsFifteenDays()
    {
        Assert.True(setup.DeleteOldTelemetryDataIfOverSize(CancellationToken.None).Result);
        // c, a and d, aged 4, 2 and 3 days, are the three oldest and go. b, one day old, stays
        // beside the new LastCheck file.
        Assert.Equal(new[] { "LastCheck", "b.trn", "keep.txt" }, Left());
        Assert.True(File.Exists(Path.Combine(dir, "sub", "x.trn")));

        Age(Write("e.trn"), 9);
        Write("f.trn");
        // e and f bring the folder over the cap again, but LastCheck is less than fifteen days
        // old, so nothing is checked and the call returns false.
        Assert.False(setup.DeleteOldTelemetryDataIfOverSize(CancellationToken.None).Result);
        Assert.Equal(5, Left().Length);

        Age(Path.Combine(dir, "LastCheck"), 16);
        Assert.True(setup.DeleteOldTelemetryDataIfOverSize(CancellationToken.None).Result);
        // With LastCheck aged 16 days the check runs again. The 9-day-old e and the 1-day-old b
        // are trimmed, only the fresh f stays, and LastCheck is rewritten with a current creation
        // time.
        Assert.Equal(new[] { "LastCheck", "f.trn", "keep.txt" }, Left());
        Assert.True(File.GetCreationTimeUtc(Path.Combine(dir, "LastCheck")) > DateTime.UtcNow.AddDays(-1));
    }

    [Fact]
    public void CancelledTrimDeletesOneAndRetriesNextTime()
    {
        var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        Assert.False(setup.DeleteOldTelemetryDataIfOverSize(cancelled.Token).Result);
        // Even with a token cancelled beforehand, one deletion of the oldest file, c, happens. The
        // call returns false and writes no LastCheck, so the next call trims again.
        Assert.Equal(new[] { "a.trn", "b.trn", "d.trn", "keep.txt" }, Left());
        Assert.True(setup.DeleteOldTelemetryDataIfOverSize(CancellationToken.None).Result);
    }

    [Fact]
    public void UnderCapOrMissingFolderDeletesNothing()
    {
        foreach (var name in new[] { "a", "c", "d" })
            File.Delete(Path.Combine(dir, name + ".trn"));
        Assert.False(setup.DeleteOldTelemetryDataIfOverSize(CancellationToken.None).Result);
        Assert.Equal(new[] { "LastCheck", "b.trn", "keep.txt" }, Left());
        // A missing telemetry folder returns false and is not created.
        Assert.False(new Setup { Folder = Path.Combine(dir, "none") }.DeleteOldTelemetryDataIfOverSize(CancellationToken.None).Result);
        Assert.False(Directory.Exists(Path.Combine(dir, "none")));
    }
}
