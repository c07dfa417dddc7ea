/*
 * Checks that both loggers write files that DataReader reads back. The averaging logger must turn
 * each one-second period into a single row of column means. The plain logger must write every
 * sample, and it must keep or replace its file according to the flag passed to startNewFile. Each
 * test logs into a temporary folder of its own and deletes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataLogViewer;
using Xunit;

public class DataLoggerTests
{
    static readonly DateTime T0 = new DateTime(2021, 3, 4, 10, 0, 0);

    /// <summary>
    /// The eight-character Guid suffix gives every test its own folder, so files from one run never
    /// mix with another's.
    /// </summary>
    static string NewFolder() => Path.Combine(Path.GetTempPath(), "DataLoggerTests-" + Guid.NewGuid().ToString("N").Substring(0, 8));

    [Fact]
    public void AveragingLogger_WritesOneMeanPerPeriod_ThatTheReaderReadsBack()
    {
        var folder = NewFolder();
        try
        {
            var logger = new AveragingDataLogger(folder, "powerData", "Out/put", TimeSpan.FromSeconds(1), new List<string> { "Power(mW)", "IsMeasuring" });
            var changes = 0;
            logger.FileChanged += (s, e) => changes++;
            // This sample is sent before startNewFile and must not reach the file; the first row
            // is still stamped T0 only because the sample two lines down repeats that time.
            logger.newDataArrived(T0, new[] { 1.0, 1 });
            logger.startNewFile(false);
            logger.newDataArrived(T0, new[] { 1.0, 1 });
            // This sample and the previous one share the first one-second period, so their row is
            // (1+3)/2 = 2 and (1+0)/2 = 0.5, stamped T0.
            logger.newDataArrived(T0.AddMilliseconds(400), new[] { 3.0, 0 });
            logger.newDataArrived(T0.AddMilliseconds(1200), new[] { 10.0, 1 });
            logger.newDataArrived(T0.AddMilliseconds(1300), new[] { 10.0 });
            // stop closes the second period, which yields the row at 1200 ms; the sample logged
            // after it must not appear in the file.
            logger.stop();
            logger.newDataArrived(T0.AddSeconds(5), new[] { 99.0, 1 });

            // The slash in the second name part becomes an underscore in the file name.
            Assert.StartsWith(Path.Combine(folder, "powerData_Out_put_"), logger.CurrentLogFileName);
            var read = new DataReader().readWholeFile(logger.CurrentLogFileName);
            Assert.Equal(new[] { "Power(mW)", "IsMeasuring" }, read.Values.Select(d => d.SeriesName));
            Assert.Equal(new[] { T0, T0.AddMilliseconds(1200) }, read.Values[0].XValues);
            Assert.Equal(new[] { 2.0, 10.0 }, read.Values[0].YValues);
            Assert.Equal(new[] { 0.5, 1.0 }, read.Values[1].YValues);
            Assert.Equal(3, changes);
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void Logger_WritesEachSample_AndANewFileStartsEmpty()
    {
        var folder = NewFolder();
        try
        {
            var logger = new dataLogger(folder, "log", "A", new List<string> { "V" });
            logger.startNewFile(false);
            logger.newDataArrived(T0, new[] { 1.5 });
            logger.newDataArrived(T0.AddMilliseconds(1), new[] { 2.5 });
            var first = logger.CurrentLogFileName;
            // Passing true keeps writing into the same file, so the third sample lands beside the
            // first two.
            logger.startNewFile(true);
            logger.newDataArrived(T0.AddMilliseconds(2), new[] { 3.5 });
            Assert.Equal(first, logger.CurrentLogFileName);
            Assert.Equal(new[] { 1.5, 2.5, 3.5 }, new DataReader().readWholeFile(first).Values.Single().YValues);

            // The short pause comes before asking for a fresh file, which must get a name other
            // than the first.
            System.Threading.Thread.Sleep(5);
            logger.startNewFile(false);
            Assert.NotEqual(first, logger.CurrentLogFileName);
            // A file that was just started holds its column but no rows.
            Assert.Equal(0, new DataReader().readWholeFile(logger.CurrentLogFileName).Values.Single().Count);
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
