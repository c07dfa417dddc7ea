/*
 * Builds one temporary log archive and checks the SyviMex readers and writers against it: the
 * archive file reader, the log handler, the public-log reader, the file watcher, the value checker
 * and the metadata reader. The static constructor writes every shared fixture file once and points
 * the reader's static root at it. Tests that need their own data write it first, either into the
 * shared root or into another temporary folder from Temp. Several readers keep static state (the
 * root and a cache), so the suite runs with parallelization turned off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using SyviMex;
using SyviMex.Metadata;
using SyviMex.PublicLogs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Tests share Root and the reader's static fileRoot, so they rely on the fixture built once by the
/// static constructor.
/// </summary>
public class SyviMexTests
{
    /// <summary>
    /// Temp deletes any earlier run's folder, so every test run starts from an empty archive.
    /// </summary>
    static readonly string Root = Temp("archive");
    static readonly DateTime Day = new DateTime(2020, 1, 5);

    /// <summary>
    /// Lays out the archive as device/yyyy-MM/dd/file, with device metadata under
    /// .metadata/Devices; BAD.json holds invalid JSON, which the metadata reader is expected to
    /// skip.
    /// </summary>
    static SyviMexTests()
    {
        W(".metadata/Devices/DEV.json", "{\"MaxSecondsBetweenMeasurements\":10}");
        W(".metadata/Devices/BAD.json", "not json");
        // Mixes valid points with a bad timestamp, an out-of-order time (9 s after 10 s), a line
        // with too few fields, a 50 s gap and an unparsable value "x"; the 00:03:00 line comes
        // after the bad value.
        W("DEV/2020-01/05/T.txt", "2020-01-05 00:00:05,0D,1", "2020-01-05 00:00:10,0D,2", "garbage,0D,3", "2020-01-05 00:00:09,0D,5", "short",
            "2020-01-05 00:01:00,0D,4", "2020-01-05 00:02:00,0D,x", "2020-01-05 00:03:00,0D,6");
        // The reference file has one point at midnight and one at 08:00; GetLastReference1D is
        // expected to return the 08:00 value.
        W("DEV/2020-01/05/T__Reference.txt", "2020-01-05 00:00:00,0D,9", "2020-01-05 08:00:00,0D,7");
        W("DEV/2020-01/05/L.txt2D", "2020-01-05 10:00:00,2D,(1;2),(3;4)");
        // The PNG folder holds frames named by time of day; bad.png has no parsable time and must
        // not show up in GetPNGFiles.
        W("DEV/2020-01/05/Cam_PNG.png/10-20-30.png", "");
        W("DEV/2020-01/05/Cam_PNG.png/bad.png", "");
        W("DEV/2020-02/03/T.txt", "2020-02-03 10:00:00,0D,1");
        W("DIAG1/Bookmarks.txt", "2020-01-05 12:00:00,hello, world", "nocomma");
        Directory.CreateDirectory(Path.Combine(Root, "DEV/2020-01/05/C_4D.lz4"));
        // A valid LZ4 MessagePack frame at 10:20:30 and an unreadable one at 10:20:31 check that
        // ReadFile4D returns empty values instead of throwing.
        File.WriteAllBytes(Path.Combine(Root, "DEV/2020-01/05/C_4D.lz4/10-20-30.lz4"),
            MessagePack.LZ4MessagePackSerializer.Serialize(new Measurement4D { time = Day, X = new[] { 1.0 }, Y = new[] { 2.0 }, Z = new[] { 3.0 }, Values = new[] { 4.0 } }));
        W("DEV/2020-01/05/C_4D.lz4/10-20-31.lz4", "broken");
        // fileRoot is static, so setting it here makes every reader instance created later read
        // from Root; the cache is cleared afterwards so no entries from another root remain.
        SylosLogFileReader.fileRoot = Root;
        new SylosLogFileReader().clearCache();
    }

    /// <summary>
    /// Deletes the folder recursively if it exists and returns its full path after recreating it.
    /// </summary>
    static string Temp(string name)
    {
        var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tmp", name);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        return Directory.CreateDirectory(dir).FullName;
    }

    /// <summary>
    /// Resolves rel against Root and writes each string as its own line, creating any missing
    /// folders.
    /// </summary>
    static void W(string rel, params string[] lines) => Write(Path.Combine(Root, rel), lines);

    static void Write(string path, IEnumerable<string> lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, lines);
    }

    /// <summary>
    /// Reduces data types to their display names so tests can compare them with plain arrays.
    /// </summary>
    static string[] Names(List<SylosLogFileReader.parameterDataView> types) => types.Select(t => t.nicename).ToArray();

    [Fact]
    public void Archive_BrowseAndLoad()
    {
        var r = new SylosLogFileReader();
        Assert.Equal(new[] { "DEV", "DIAG1" }, r.getDevices().OrderBy(d => d));
        // The dimension argument selects the file kind: 0 text, 2 .txt2D, 3 PNG folders, 4 LZ4
        // folders; with both flags false the __Reference file is not listed.
        Assert.Equal(new[] { "T" }, Names(r.getDataTypes("DEV", 0, false, false)));
        Assert.Equal(new[] { "L" }, Names(r.getDataTypes("DEV", 2, false, false)));
        Assert.Equal(new[] { "Cam_PNG" }, Names(r.getDataTypes("DEV", 3, false, false)));
        Assert.Equal(new[] { "C_4D" }, Names(r.getDataTypes("DEV", 4, false, false)));
        // No Energy.txt is written under DIAG1, so this entry and its 1e6 multiplier do not come
        // from files on disk.
        Assert.Equal(1e6, r.getDataTypes("DIAG1", 0).Single(t => t.filename == "Energy.txt").YValueMultiplier);

        // the metadata threshold of 10 s splits the 50 s gap; bad time, out-of-order and short lines are skipped, a bad value ends the file after its gap marker
        var s = r.LoadMeasurements(Day, Day, "DEV", "T.txt", 2);
        // Multiplier 2 traced: 1→2 at 5 s, 2→4 at 10 s, a NaN marker for the 50 s gap, 4→8 at 60
        // s, another NaN for the 60 s gap before the "x" line, then nothing more.
        Assert.Equal(new[] { 2, 4, double.NaN, 8, double.NaN }, s.YValues);
        // The gap marker sits one tick after the last good point (10 s), not at the next point's
        // time.
        Assert.Equal(Day.AddSeconds(10).AddTicks(1), s.XValues[2]);
        File.Delete(Path.Combine(Root, "DEV/2020-01/05/T.txt"));
        // The file is gone, yet the same points come back scaled by 3, so the reader serves the
        // parsed points from its cache and applies the multiplier on each load.
        Assert.Equal(new[] { 3, 6, double.NaN, 12, double.NaN }, r.LoadMeasurements(Day, Day, "DEV", "T.txt", 3).YValues);
        Assert.Equal(0, r.LoadMeasurements(Day.AddDays(1), Day.AddDays(1), "DEV", "T.txt", 1).Count);
        Assert.False(r.fileExists(Day.AddDays(1), "DEV", "T.txt"));

        var m = r.LoadMeasurements2D(Day, Day, "DEV", "L.txt2D").Single();
        Assert.Equal(new[] { 1.0, 3 }, m.data.XValues);
        Assert.Equal(new[] { 2.0, 4 }, m.data.YValues);
        Assert.Equal(Day.AddHours(10).AddMinutes(20).AddSeconds(30), r.GetPNGFiles(Day, Day, "DEV", "Cam_PNG.png").Single().Time);
        // Sorting by time puts the valid 10-20-30 frame first and the broken 10-20-31 frame
        // second.
        var cloud = r.Get4DMeasurements(Day, Day, "DEV", "C_4D.lz4").OrderBy(f => f.Time).Select(f => r.ReadFile4D(f.FilePath)).ToList();
        Assert.Equal(new[] { 4.0 }, cloud[0].Values);
        Assert.Empty(cloud[1].Values);

        var b = r.getBookmarks().Single();
        // Only the first comma separates the time from the text, so the text keeps its own comma;
        // the "nocomma" line is dropped.
        Assert.Equal(("DIAG1", "hello, world"), (b.device, b.text));
        Assert.Equal(7, r.GetLastReference1D("DEV", "T.txt", new DateTime(2020, 1, 1)));
        Assert.Equal(Day, r.GetMinimumLogsTime("DEV"));
        // The minimum and maximum come from the month/day folders, here January 5 and February 3.
        Assert.Equal(new DateTime(2020, 2, 3), r.GetMaximumLogsTime("DEV"));
    }

    [Fact]
    public void Archive_ValuePairLinesAndAReferenceOnlyAtMidnight()
    {
        // The first value field holds "1.5;…" with more commas after it, and only 1.5 is expected
        // from it.
        W("DEV/2020-01/07/T.txt", "2020-01-07 00:00:01,0D,1.5;2,22E-05,1.6;2,22E-05", "2020-01-07 00:00:02,0D,2.5");
        W("DEV/2020-01/07/T__Reference.txt", "2020-01-07 00:00:00,0D,9");
        var r = new SylosLogFileReader();
        Assert.Equal(new[] { 1.5, 2.5 }, r.LoadMeasurements(Day.AddDays(2), Day.AddDays(2), "DEV", "T.txt", 1).YValues);
        // points at midnight are ignored, so the search goes on to the day before
        Assert.Equal(7, r.GetLastReference1D("DEV", "T.txt", new DateTime(2020, 1, 1)));
    }

    [Fact]
    public void Handler_WritesWhatReaderReads()
    {
        // The 250 ms part must survive writing and reading back, as the XValues check below
        // expects.
        var t = new DateTime(2020, 3, 1, 0, 0, 1, 250);
        var r = new SylosLogFileReader();
        // "Pre" is declared up front and is listed before "A" even though only A has been written
        // at that point.
        using (var h = new SylosLogHandler(Root, "W", new[] { "Pre" }))
        {
            h.LogMeasurementMaybeNewDataType("A", t, 1.5);
            h.LogMeasurementMaybeNewDataType("A", t.AddSeconds(1), -2);
            Assert.Equal(new[] { "Pre", "A" }, Names(r.getDataTypes("W", 0, true, false)));
            h.LogMeasurementMaybeNewDataType("B", t, 3);
        }
        var s = r.LoadMeasurements(t, t, "W", "A.txt", 1);
        Assert.Equal(new[] { t, t.AddSeconds(1) }, s.XValues);
        Assert.Equal(new[] { 1.5, -2 }, s.YValues);
        // B is written only once and just before disposal, yet it is listed afterwards.
        Assert.Contains("B", Names(r.getDataTypes("W", 0, true, false)));
    }

    [Fact]
    public void Handler_HoldsNoFileOpenBetweenWrites()
    {
        new SylosLogHandler(Root, "OPEN").LogMeasurementMaybeNewDataType("A", Day, 1.5);
        // Opening with FileShare.None throws an IOException if the handler still holds a handle,
        // so this only passes if the undisposed handler closed the file after its write.
        new FileStream(Path.Combine(Root, "OPEN/2020-01/05/A.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        Assert.Equal(new[] { 1.5 }, new SylosLogFileReader().LoadMeasurements(Day, Day, "OPEN", "A.txt", 1).YValues);
    }

    /// <summary>
    /// Order matters: PublicLog paths use these indexes, and the first two apps expose the data
    /// type as "Laser---P".
    /// </summary>
    static readonly string[] Apps = { "Pharos User App", "Flint User App", "Carbide User App", "Laser Service App", "PHAROS Service App", "Pharos2", "Carbide2", "Toradex" };

    /// <summary>
    /// Writes an optional comment header, a column header, ten rows whose P is i/2 and a final row
    /// with unparsable fields; for .zip paths the text is packed as a single entry named the way
    /// each app names it.
    /// </summary>
    static void PublicLog(string path, string sep, bool twoHeaders, bool timeOnly)
    {
        var lines = new List<string>();
        if (twoHeaders) lines.Add("#Relative time is in hours");
        lines.Add(string.Join(sep, timeOnly ? new[] { "Time", "Seconds", "P" } : new[] { "#Time (absolute)", "Time (relative)", "P" }));
        for (int i = 0; i < 10; i++)
            lines.Add(string.Join(sep, new DateTime(2023, 5, 6, 10, 0, i).ToString(timeOnly ? "HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff"), i.ToString(), (i / 2.0).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        lines.Add(string.Join(sep, "2023-05-06 10:00:30.000", "x", "bad"));
        Write(path, lines);
        if (path.EndsWith(".zip"))
        {
            // The lines are moved aside first because the archive is created at the original path.
            File.Move(path, path + ".txt");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                zip.CreateEntryFromFile(path + ".txt", path.Contains("State.") ? "State.General.txt" : "laser-state.txt");
            File.Delete(path + ".txt");
        }
    }

    [Fact]
    public void PublicLogs_EachAppKind()
    {
        var pub = Temp("public");
        string L(int app) => Path.Combine(pub, Apps[app], "Logs");
        PublicLog(Path.Combine(L(0), "2023-05", "State.Laser.txt"), ", ", true, false);
        PublicLog(Path.Combine(L(1), "2023-05", "State.Laser.txt"), ", ", true, false);
        // These two apps nest logs under a serial-number folder, which becomes part of the device
        // name after the colon.
        PublicLog(Path.Combine(L(2), "SN1", "2023-05", "State.General 2023-05-06.txt"), "\t", true, false);
        PublicLog(Path.Combine(L(3), "SN2", "2023-05", "State.General 2023-05-06.txt"), "\t", true, false);
        PublicLog(Path.Combine(L(4), "PHAROS_state_2023_05_06.log"), "\t", false, true);
        PublicLog(Path.Combine(L(5), "State.General.2023-05-06.0.zip"), ", ", true, false);
        PublicLog(Path.Combine(L(6), "laser-state.2023-05-06.0.zip"), "\t", false, false);
        PublicLog(Path.Combine(L(7), "2023-05-06.zip"), "\t", false, false);

        var r = PublicLogsReader.CreateWithCanonicalGuess(pub);
        Assert.True(r.IsRootDirCanonical);
        var devices = r.GetDevices();
        Assert.Equal(8, devices.Count);
        var day = new DateTime(2023, 5, 6);
        var expected = Enumerable.Range(0, 10).Select(i => i / 2.0);
        for (int i = 0; i < Apps.Length; i++)
        {
            var device = devices.Single(d => d.StartsWith(Apps[i] + ":"));
            var target = i < 2 ? "Laser---P" : "P";
            Assert.Equal(new[] { target }, r.GetDataTypes(device).Select(p => p.filename));
            var s = r.LoadMeasurements(day, day, device, target);
            // Each app's result is expected to begin with a NaN followed by the ten values, with
            // nothing after them for the bad row.
            Assert.True(double.IsNaN(s.YValues[0]), Apps[i]);
            Assert.Equal(expected, s.YValues.Skip(1));
        }
    }

    [Fact]
    public void PublicLogs_ReadOnFromAByteOffset()
    {
        var pub = Temp("puboffset");
        var path = Path.Combine(pub, Apps[0], "Logs", "2023-05", "State.Laser.txt");
        PublicLog(path, ", ", true, false);
        // the offset follows the two headers and the first five rows
        long offset = File.ReadAllLines(path).Take(7).Sum(l => l.Length + Environment.NewLine.Length);
        var r = PublicLogsReader.CreateWithCanonicalGuess(pub);
        var data = new SciChart.Charting.Model.DataSeries.XyDataSeries<DateTime, double>();
        r.ReadFileWithByteOffset(path, r.GetDevices().Single(), "Laser---P", ref data, offset, out long newOffset);
        Assert.Equal(new[] { 2.5, 3, 3.5, 4, 4.5 }, data.YValues.Where(v => !double.IsNaN(v)));
        // The new offset equals the file length, so the read runs through the final bad row.
        Assert.Equal(new FileInfo(path).Length, newOffset);
    }

    [Fact]
    public void PublicLogs_NonCanonicalAndUnknown()
    {
        var flat = Temp("flat");
        PublicLog(Path.Combine(flat, "PHAROS_state_2023_05_06.log"), "\t", false, true);
        Assert.False(PublicLogsReader.GuessIsDirCanonical(Path.Combine(flat, "missing")));
        var r = PublicLogsReader.CreateWithCanonicalGuess(flat);
        Assert.False(r.IsRootDirCanonical);
        // Outside the canonical layout the app is recognized from the file name alone and the
        // device gets the fixed name "Incognito".
        Assert.Equal(new[] { "PHAROS Service App:Incognito" }, r.GetDevices());
        Assert.Equal(11, r.LoadMeasurements(new DateTime(2023, 5, 5), new DateTime(2023, 5, 6), "PHAROS Service App:Incognito", "P").Count);
        Assert.Empty(r.GetDataTypes("Nobody:1"));
        // An unknown device gives an empty file name instead of throwing.
        Assert.Equal("", r.GetLogFileName(DateTime.Today, "Nobody:1", "P"));
    }

    [Fact]
    public void Watcher_FollowsTodaysFile()
    {
        // The watcher and checker follow today's file, so their data is written at times on
        // DateTime.Today.
        var today = DateTime.Today;
        using (var h = new SylosLogHandler(Root, "LIVE"))
        {
            h.LogMeasurementMaybeNewDataType("V", today.AddSeconds(1), 1);
            h.LogMeasurementMaybeNewDataType("V", today.AddSeconds(2), 2);
            var w = new DalvoliaLogFileWatcher("LIVE", "V.txt", today.AddSeconds(2), 10);
            h.LogMeasurementMaybeNewDataType("V", today.AddSeconds(3), 3);
            h.LogMeasurementMaybeNewDataType("V", today.AddSeconds(4), 4);
            // Points are taken only after the start time (2 s) and scaled by 10, so 3 and 4 give
            // 30 and 40; the next call finds nothing new.
            Assert.Equal(new[] { 30.0, 40 }, w.GetNewData().YValues);
            Assert.Equal(0, w.GetNewData().Count);
            Assert.Equal(new[] { 20.0, 30, 40 }, new DalvoliaLogFileWatcher("LIVE", "V.txt", today.AddSeconds(1), 10).GetNewData().YValues);
            // Starting on the previous day gives no data even though today's file has points.
            Assert.Equal(0, new DalvoliaLogFileWatcher("LIVE", "V.txt", today.AddDays(-1), 1).GetNewData().Count);
        }
    }

    [Fact]
    public void Checker_StartAckAndIndicator()
    {
        var today = DateTime.Today;
        var cts = new CancellationTokenSource();
        using (var h = new SylosLogHandler(Root, "CHK"))
        {
            h.LogMeasurementMaybeNewDataType("V", today.AddSeconds(1), 7);
            // MaxValueAge of two days keeps the 00:00:01 value from counting as stale however late
            // in the day the test runs.
            var c = new LogFileChecker("CHK", "V.txt", "", 0.05, true, cts.Token) { MaxValueAge = 2 * 86400 };
            Assert.False(c.TrySetDecideIfValueIsGoodWithMxParserExpression("x <"));
            Assert.True(c.TrySetDecideIfValueIsGoodWithMxParserExpression("x < 5"));
            c.Start();
            Assert.Equal(7, c.LastValue);
            // With the expression x < 5, the value 7 marks the check as failed.
            Assert.False(c.IsOk);
            c.Ack();
            Assert.True(c.IsAcked && c.HasEverFailed);
            h.LogMeasurementMaybeNewDataType("V", today.AddSeconds(2), 3);
            // The checker picks up new values in the background, so the test polls for up to 100 ×
            // 50 ms.
            for (int i = 0; i < 100 && !c.IsOk; i++) Thread.Sleep(50);
            Assert.True(c.IsOk);
            Assert.Equal(3, c.LastValue);
        }
        var ind = new LogFileCheckerForIndicator(new LogFileCheckerForIndicatorSettings { Device = "CHK", Filename = "V.txt", Multiplier = 1000, NumberOfSignificantDigits = 3 }, cts.Token);
        var changed = new List<string>();
        ind.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
        Assert.Equal("---", ind.FormattedValue);
        ind.LastValue = 0.0123;
        // 0.0123 × 1000 = 12.3, shown with three significant digits; before any value the text is
        // "---".
        Assert.Equal("12.3", ind.FormattedValue);
        Assert.Contains(nameof(ind.FormattedValue), changed);
        cts.Cancel();

        var meta = MetaDataReader.ReadDevices(Root);
        // BAD.json is skipped, so DEV is the only device read, and its name comes from the file
        // name.
        Assert.Equal(10, meta.Single().MaxSecondsBetweenMeasurements);
        Assert.Equal("DEV", meta.Single().Device);
        Assert.Empty(MetaDataReader.ReadDevices(Path.Combine(Root, "missing")));
    }
}
