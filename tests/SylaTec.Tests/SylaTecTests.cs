/*
 * Exercises the log readers and uploaders against a throwaway archive under tmp. The static
 * constructor writes a few days of logs for device TL1. Helpers build readers through
 * ReaderFactory, start a blob storage server with a matching key file and upload prepared packages
 * to it. The tests then read the data back locally, remotely or from a ThermoLogger device
 * emulation. All tests share this archive and static reader settings, so parallel test runs are
 * turned off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using AzureStorage;
using Caching;
using MessagePack;
using SylaTec;
using SyviMex;
using SyviMex.PublicLogs;
using ThermoLogger;
using ThermoLoggerDevice;
using Xunit;
using static SylaTec.ReaderFactory.ReaderType;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SylaTecTests
{
    static readonly string Tmp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tmp");
    static readonly string Root = Path.Combine(Tmp, "archive");
    static readonly DateTime D = new DateTime(2020, 1, 6), Today = DateTime.Today;

    /// <summary>
    /// Rebuilds the archive from scratch: 30 readings on 2020-01-06 (seconds 2..60), five on
    /// 2020-01-08, two yesterday, two today, and an empty StableName1 folder. The reader cache and
    /// the 404 list are reset after the root is set.
    /// </summary>
    static SylaTecTests()
    {
        if (Directory.Exists(Tmp)) Directory.Delete(Tmp, true);
        Log(D, Enumerable.Range(1, 30).Select(i => i * 2).ToArray());
        Log(D.AddDays(2), 10, 20, 30, 40, 50);
        Log(Today.AddDays(-1), 20, 40);
        Log(Today, 20, 30);
        Directory.CreateDirectory(Path.Combine(Root, "StableName1"));
        SylosLogFileReader.fileRoot = Root;
        new SylosLogFileReader().clearCache();
        SylosLogFileReader.Clear404ListInRam();
        AccessKeysHelper.KeysDirectory = Path.Combine(Tmp, "keys");
    }

    static void Log(DateTime day, params int[] seconds)
    {
        var file = Path.Combine(Root, "TL1", day.ToString("yyyy-MM"), day.ToString("dd"), "T.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // Each line is the time, a 0D column and the seconds as the value, for example "2020-01-06
        // 00:00:02,0D,2", so every reading's value equals its offset into the day.
        File.WriteAllLines(file, seconds.Select(s => day.AddSeconds(s).ToString("yyyy-MM-dd HH:mm:ss") + ",0D," + s));
    }

    static IMinimalReader Create(string root, ReaderFactory.ReaderType type, bool guess = false) => new ReaderFactory(root, type, guess).CreateReader();

    static BlobStorageServer Storage(string systemId)
    {
        var server = new BlobStorageServer(Path.Combine(Tmp, systemId));
        Directory.CreateDirectory(AccessKeysHelper.KeysDirectory);
        // The key file, named after the system id, points reading at the server's logs container;
        // remote readers then take the system id as their root.
        File.WriteAllText(Path.Combine(AccessKeysHelper.KeysDirectory, systemId + ".json"), "{\"Reading\":{\"LogsContainerUrl\":\"" + server.Url + "logs?sv=1&sig=k\"}}");
        return server;
    }

    class Filter : IFilter
    {
        public bool Known;
        public bool IsAlreadyAvailable(string item) => Known;
    }

    static FileUploadJob Job(DateTime day, UploadJobInterval interval = UploadJobInterval.None)
    {
        var file = Create(Root, LocalDalvolia).GetLogFileName(day, "TL1", "T.txt");
        return new FileUploadJob { Target = new FileUploadTarget { Device = "TL1", Name = "T.txt" }, Day = day, Interval = interval, LocalFile = file, LocalFileExists = File.Exists(file) };
    }

    static Tuple<byte[], Dictionary<string, string>> Upload(BlobStorageServer server, FileUploadJob job, FileDataUploadVersion version, bool known = false)
    {
        // The filter reports every item as already available when known is true. An empty payload
        // is not stored; otherwise the blob is named from device, file, interval and day.
        var upload = new PrepareData(Create(Root, LocalDalvolia), version).Do(job, new Filter { Known = known });
        if (upload.Item1.Length > 0) server.PutBlob("logs", RemoteReader.BlobName("TL1", "T.txt", job.Interval, job.Day), upload.Item1, upload.Item2);
        return upload;
    }

    static string[] Points(SciChart.Charting.Model.DataSeries.XyDataSeries<DateTime, double> s) => s.XValues.Select((x, i) => x.ToString("s") + "=" + s.YValues[i]).ToArray();

    [Fact]
    public void Factory_LocalArchiveAndSession()
    {
        var archive = Create(Root, LocalDalvolia);
        Assert.IsType<SylosLogFileReader>(archive);
        Assert.Equal(30, archive.LoadMeasurements(D, D, "TL1", "T.txt", 1).Count);

        var session = Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data/session.txt"), DataLogsSession);
        Assert.Equal(new[] { "session" }, session.GetDevices());
        Assert.Equal(new[] { "A", "B" }, session.GetDataTypes("session").Select(t => t.filename));
        Assert.Equal(new[] { "2021-03-04T10:00:00=1", "2021-03-04T10:00:02=5" }, Points(session.LoadMeasurements(D, D, "session", "A", 1)));
        Assert.Equal(new DateTime(2021, 3, 4, 10, 0, 2), session.GetMaximumLogsTime("session"));
        // A missing session file fails when the reader is created, not when it is first read.
        Assert.Throws<FileNotFoundException>(() => Create(Path.Combine(Tmp, "missing.txt"), DataLogsSession));
    }

    [Theory]
    [InlineData("Pharos App", true)]
    [InlineData("Other", false)]
    public void Factory_PublicApps_GuessesCanonicalRoot(string subfolder, bool canonical)
    {
        var dir = Path.Combine(Tmp, "public" + canonical);
        Directory.CreateDirectory(Path.Combine(dir, subfolder));
        var reader = (PublicLogsReader)Create(dir, LocalPublicApps, true);
        Assert.Equal(canonical, reader.IsRootDirCanonical);
    }

    [Fact]
    public void Upload_BothFormats_ReadBackThroughRemoteReader()
    {
        using (var server = Storage("both"))
        {
            Upload(server, Job(D), FileDataUploadVersion.Msgpack_1);
            Upload(server, Job(D.AddDays(2)), FileDataUploadVersion.Msgpack_2);
            // Uploading D again with the filter reporting it known gives an empty payload, so
            // nothing is stored.
            Assert.Empty(Upload(server, Job(D), FileDataUploadVersion.Msgpack_1, true).Item1);

            var remote = Create("both", RemoteDalvolia);
            Assert.Equal(new[] { "TL1" }, remote.GetDevices());
            Assert.Equal("T", remote.GetDataTypes("TL1").Single().nicename);
            Assert.Equal(D.AddDays(2), remote.GetMaximumLogsTime("TL1"));
            // Data uploaded in both formats and read remotely match the local archive point for
            // point over the same days.
            Assert.Equal(Points(Create(Root, LocalDalvolia).LoadMeasurements(D, D.AddDays(2), "TL1", "T.txt", 2)), Points(remote.LoadMeasurements(D, D.AddDays(2), "TL1", "T.txt", 2)));
        }
    }

    [Fact]
    public void Upload_WeekAndMonthPackages_AreDecimatedOnTheirOwnCopy()
    {
        using (var server = Storage("multi"))
        {
            var month = Job(new DateTime(2020, 1, 1), UploadJobInterval.Month);
            var meta = Upload(server, month, FileDataUploadVersion.Msgpack_2).Item2;
            // Preparing the month package leaves the job's own decimation transform disabled.
            Assert.False(month.DecimateDataTransform.IsEnabled);
            Assert.Equal("False", meta[FileDataForUpload.MetadataHashedIsEmpty]);
            var week = LZ4MessagePackSerializer.Deserialize<MultiFileDataForUpload>(Upload(server, Job(D, UploadJobInterval.Week), FileDataUploadVersion.Msgpack_1).Item1);
            // Seven daily parts starting 2020-01-06, each counted by its newlines: the 30 readings
            // on D shrink to 2 and the five on D + 2 shrink to 1.
            Assert.Equal(new[] { 2, 0, 1, 0, 0, 0, 0 }, week.Parts.Select(p => p.IsEmptyFile ? 0 : System.Text.Encoding.UTF8.GetString(p.TxtData).Split('\n').Length - 1));
            // No logs exist in the week of 2020-02-03, so its package is marked empty.
            Assert.Equal("True", Upload(server, Job(new DateTime(2020, 2, 3), UploadJobInterval.Week), FileDataUploadVersion.Msgpack_1).Item2[FileDataForUpload.MetadataHashedIsEmpty]);

            var sparse = Create("multi", RemoteDalvolia).LoadMeasurementsMaybeSparse(D, D.AddDays(2), "TL1", "T.txt", 1, 1);
            // The sparse read returns the decimated points: seconds 4 and 44 of the first day and
            // second 20 of the third day.
            Assert.Equal(new[] { "2020-01-06T00:00:04=4", "2020-01-06T00:00:44=44", "2020-01-08T00:00:20=20" }, Points(sparse));
        }
    }

    [Fact]
    public void Upload_APeriodStillRunningIsRebuiltAndTemporary_AnEndedOneIsFinal()
    {
        using (var server = Storage("periods"))
        {
            // The current year has not ended, so even with the filter reporting it known the
            // package is built again and marked temporary. The 2020 package is marked final.
            var thisYear = Upload(server, Job(new DateTime(Today.Year, 1, 2), UploadJobInterval.Year), FileDataUploadVersion.Msgpack_2, true);
            Assert.NotEmpty(thisYear.Item1);
            Assert.Equal("True", thisYear.Item2[FileDataForUpload.MetadataIsTemporary]);
            Assert.Equal("False", Upload(server, Job(new DateTime(2020, 12, 31), UploadJobInterval.Year), FileDataUploadVersion.Msgpack_2).Item2[FileDataForUpload.MetadataIsTemporary]);
        }
    }

    [Fact]
    public void Factory_ThermoLoggerV2_JoinsRemoteHistoryAndLocalToday()
    {
        using (var server = Storage("v2"))
        {
            Upload(server, Job(Today.AddDays(-1)), FileDataUploadVersion.Msgpack_2);
            // The root joins the remote system id and the local archive with '|'. The empty
            // StableName1 folder is not listed as a device, and yesterday's uploaded 20 and 40 are
            // followed by today's local 20 and 30.
            var reader = Create("v2|" + Root, ThermoLoggerV2);
            Assert.DoesNotContain("StableName1", reader.GetDevices());
            Assert.Equal(new[] { 20, 40, 20, 30.0 }, reader.LoadMeasurements(Today.AddDays(-1), Today, "TL1", "T.txt", 1).YValues);
        }
    }

    /// <summary>
    /// The device emulation serves files by URL path, so only the path of the parser's log URL is
    /// used as the key.
    /// </summary>
    static string Dat(DateTime day, bool sparse) => new Uri(new ThermoLoggerParser().GetLogFileName(IPAddress.Loopback, day, sparse)).AbsolutePath;

    /// <summary>
    /// Seven records starting at from, one per second; every sensor reads raw(i), except S2 at i =
    /// 3, which reads 65535.
    /// </summary>
    static byte[] Section(uint start, string[] sensors, int from, Func<int, ushort> raw) =>
        ThermoLoggerStandIn.Section(start, "Dev1", sensors, Enumerable.Range(from, 7).Select(i => ((uint)i * 1000, sensors.Select(s => s == "S2" && i == 3 ? (ushort)65535 : raw(i)).ToArray())).ToArray());

    /// <summary>
    /// Seconds since 1970 for the day's local midnight, the form the section start takes.
    /// </summary>
    static uint Unix(DateTime day) => (uint)(day.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds;

    [Fact]
    public void ThermoLogger_LocatedAndParsed()
    {
        using (var device = new ThermoLoggerStandIn("Dev1", "aa:bb", 3))
        {
            ThermoLoggerLocator.HelloAddress = IPAddress.Loopback;
            ThermoLoggerLocator.HelloPort = device.HelloPort;
            ThermoLoggerParser.HttpPort = device.HttpPort;
            // Today's sparse file holds seven readings of raw 35840, which is 35840 / 128 - 256 =
            // 24 degrees, on one sensor.
            device.Files[Dat(Today, true)] = Section(Unix(Today), new[] { "S1" }, 0, i => 35840);
            // Raw 35840 + 128i gives 24 + i degrees. A continuation section with start 0 then adds
            // S1 alone for records 3..9.
            device.Files[Dat(D, false)] = Section(Unix(D), new[] { "S1", "S2" }, 0, i => (ushort)(35840 + i * 128))
                .Concat(Section(0, new[] { "S1" }, 3, i => 35840)).ToArray();
            device.Files[Dat(D.AddDays(1), false)] = new byte[100];

            var live = Create(null, ReaderFactory.ReaderType.ThermoLogger);
            Assert.Equal(new[] { "Dev1 127.0.0.1" }, live.GetDevices());
            Assert.Equal(7, live.LoadMeasurementsMaybeSparse(Today, Today, "Dev1 127.0.0.1", "S1", 1, 1).Count);

            var parser = new ThermoLoggerParser();
            var data = parser.ReadFileFromServer(IPAddress.Loopback, D);
            // S1 has 10 points: 24..30 from the first section, then three 24s from the
            // continuation. S2 has 6, without the 65535 reading.
            Assert.Equal(new[] { 10, 6 }, data.Select(s => s.Data.Count));
            Assert.Equal(new[] { 24, 25, 26, 27, 28, 29, 30, 24, 24, 24.0 }, data[0].Data.YValues);
            // A file of 100 zero bytes and a day with no file (answered with 404) both give no
            // series.
            Assert.Empty(parser.ReadFileFromServer(IPAddress.Loopback, D.AddDays(1)));
            Assert.Empty(parser.ReadFileFromServer(IPAddress.Loopback, D.AddDays(2)));
        }
    }
}
