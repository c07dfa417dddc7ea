/*
 * Exercises several Utils helpers: atomic file writes and read-only-safe recursive deletion,
 * significant-digit formatting, an interpolating Map that survives a JSON round trip, item-change
 * forwarding in FullyObservableCollection, and a gnuplot run that must produce a PNG. Each test
 * instance gets its own Guid-named temporary folder from the field initializer, and Dispose
 * removes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Utils;
using Utils.InterpolationMap;
using Xunit;

/// <summary>
/// Raises PropertyChanged on demand, so the collection test can simulate a change on one item.
/// </summary>
public class Item : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler PropertyChanged;
	public void Touch(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public class UtilsHelpersTests : IDisposable
{
	readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

	public void Dispose() => Directory.Delete(dir, true);

	[Fact]
	public void AtomicWrite_ReplacesFileAndLeavesNoTemp()
	{
		var f = Path.Combine(dir, "a.json");
		FileSystemHelpers.AtomicWriteAllText(f, "one");
		FileSystemHelpers.AtomicWriteAllText(f, "two");
		Assert.Equal("two", File.ReadAllText(f));
		// A single file in the folder shows that replacing the file left no temporary file behind.
		Assert.Single(Directory.GetFiles(dir));
		File.SetAttributes(f, FileAttributes.ReadOnly);
		FileSystemHelpers.DeleteDirectoryIncludingReadOnlyFiles(dir);
		Assert.False(FileSystemHelpers.DirectoryExists(dir));
		// The folder is recreated because Dispose deletes it, and Directory.Delete throws on a
		// missing folder.
		Directory.CreateDirectory(dir);
	}

	[Theory]
	[InlineData(12.3, 4, true, "12.3")]
	[InlineData(1234.5, 3, false, "1230")]
	[InlineData(12345.0, 3, true, "1.23E+4")]
	[InlineData(0.0000123, 3, true, "1.23E-5")]
	[InlineData(0.0000123, 3, false, "0.0000123")]
	[InlineData(-5.5, 5, false, "-5.5")]
	[InlineData(0.0, 3, true, "0")]
	public void NiceString_RoundsToSignificantDigits(double value, int digits, bool exp, string expected)
	{
		Assert.Equal(expected, value.ToNiceString(digits, exp));
		// The extension form and the static form must agree. For example, 1234.5 at 3 digits
		// without an exponent rounds to 1230, not 1.23E+3.
		Assert.Equal(expected, doubleToNiceString.ToNiceString(value, digits, exp));
	}

	[Fact]
	public void Map_InterpolatesWithinKey_RoundTripsJson_Deletes()
	{
		var map = new Map<Point>();
		map._Add("SH", new Point { X = 800, Values = new Dictionary<string, double> { { "X1", 1 } } });
		map._Add("SH", new Point { X = 1000, Values = new Dictionary<string, double> { { "X1", 3 } } });
		map = JsonConvert.DeserializeObject<Map<Point>>(JsonConvert.SerializeObject(map));
		// 900 lies midway between 800 and 1000 under key SH, so X1 interpolates from 1 and 3 to 2.
		// 700 lies below the lowest point and returns that point's value, 1.
		Assert.Equal(2, map._TryGetBestMatch(900, "SH")["X1"]);
		Assert.Equal(1, map._TryGetBestMatch(700, "SH")["X1"]);
		Assert.Null(map._TryGetBestMatch(900, "DFG"));
		map._Delete(800, "SH");
		// With the 800 point deleted, only 1000 is left, so 900 returns its value, 3.
		Assert.Equal(3, map._TryGetBestMatch(900, "SH")["X1"]);
	}

	[Fact]
	public void FullyObservable_ForwardsItemChangesUntilRemoved()
	{
		var a = new Item();
		var b = new Item();
		var c = new FullyObservableCollection<Item>(new[] { a, b });
		var seen = new List<string>();
		c.ItemPropertyChanged += (s, e) => seen.Add(e.CollectionIndex + e.PropertyName);
		b.Touch("P");
		c.Remove(b);
		b.Touch("Q");
		// Only b's change before removal is reported, prefixed with its index 1; after Remove the
		// collection stops forwarding b's events.
		Assert.Equal(new[] { "1P" }, seen);
	}

	[Fact]
	public async Task Gnuplot_WritesDataAndRendersPng()
	{
		var g = new GnuPlotHelper { GnuPlotExePath = "/usr/bin/gnuplot" };
		var files = g.GenerateTempFiles(dir, "chart", false);
		g.WriteGnuPlotDataFile(files.DataFile, new List<double[]> { new[] { 0.0, 1, 2 } }, new List<double[]> { new[] { 1.0, 4, 9 } }, new List<string> { "power" });
		Assert.Equal(new[] { "#power", "0\t1" }, File.ReadAllLines(files.DataFile).Take(2));
		File.WriteAllText(files.CommandFilePLT, $"set terminal png\nset output '{files.PictureFilePNG}'\nplot '{files.DataFile}' index 0 with lines\n");
		var run = Task.Run(() => g.LaunchGnuplot(files.CommandFilePLT));
		// Fails the test if LaunchGnuplot has not returned within 20 seconds, instead of letting
		// it hang.
		Assert.Same(run, await Task.WhenAny(run, Task.Delay(20000)));
		await run;
		// The first four bytes must be the PNG signature start, proving that gnuplot really
		// rendered the picture.
		Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(files.PictureFilePNG).Take(4));
	}
}
