/*
 * Loads a TOPAS curve from the device.ini and opa.crv fixtures in the output folder's data
 * directory and checks the parsed device, an exact XML round trip (also under a comma-decimal
 * culture), the motor-position solver and its errors, INI quote handling and the exceptions raised
 * by damaged curve files.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using WinTopas3Curves;
using WinTopas3Curves.Converters;
using Xunit;

public class CurveTests
{
	/// <summary>
	/// Ends with "/" because paths are built by appending file names.
	/// </summary>
	static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data") + "/";

	static OpticalDevice Load() => CurveConverter.LoadTopas3Curve(Data + "device.ini", Data + "opa.crv");

	/// <summary>
	/// Writes the device as XML into a string so two saves can be compared as text.
	/// </summary>
	static string Save(OpticalDevice device)
	{
		var sw = new StringWriter();
		using (var writer = XmlWriter.Create(sw))
			device.Save(writer);
		return sw.ToString();
	}

	[Fact]
	public void LoadsCurveWithOffsetsAndNeutralPositions()
	{
		var device = Load();
		Assert.Equal(0, device.Index);
		Assert.Equal("OPA/NOPA", device.Title);
		var interaction = device.GetInteraction("SIG");
		Assert.Equal(new[] { 1200.0, 1500.0 }, new[] { interaction.OutputRange.From, interaction.OutputRange.To });
		Assert.Equal(new[] { 800.0, 800, 800 }, interaction.InputPoints.Select(p => p.Value));
		Assert.Equal(new[] { 10.5, 20.5, 30.5 }, interaction.GetMotorPosition(1).Points.Select(p => p.Value));
		// Motor 2 points are expected in file order, not sorted by value.
		Assert.Equal(new[] { 19.0, 39, 29 }, interaction.GetMotorPosition(2).Points.Select(p => p.Value));
		// Motor 5 has no curve points; its value comes from the neutral position below.
		Assert.Null(interaction.GetMotorPosition(5));
		var neutral = device.NeutralPositions.Cast<NeutralPosition>().Single();
		Assert.Equal(5, neutral.MotorIndex);
		Assert.Equal(7, neutral.PositionIfUnused);
	}

	[Fact]
	public void XmlRoundTripKeepsDevice()
	{
		var device = Load();
		var xml = Save(device);
		var parsed = OpticalDevice.Parse(XmlReader.Create(new StringReader(xml)));
		Assert.Equal(device.Description, parsed.Description);
		// Saving the parsed device must give exactly the same XML text.
		Assert.Equal(xml, Save(parsed));
	}

	[Fact]
	public void XmlRoundTripKeepsValuesUnderACommaDecimalCulture()
	{
		var culture = CultureInfo.CurrentCulture;
		// de-DE uses a comma as the decimal separator; the culture is restored in finally so later
		// tests are not affected.
		CultureInfo.CurrentCulture = new CultureInfo("de-DE");
		try
		{
			var parsed = OpticalDevice.Parse(XmlReader.Create(new StringReader(Save(Load()))));
			Assert.Equal(new[] { 10.5, 20.5, 30.5 }, parsed.GetInteraction("SIG").GetMotorPosition(1).Points.Select(p => p.Value));
		}
		finally
		{
			CultureInfo.CurrentCulture = culture;
		}
	}

	[Fact]
	public void SolvesInterpolatedMotorPositions()
	{
		var system = new OpticalSystem { OpticalDevices = new[] { Load() } };
		var values = system.CalculateMotorPositionValues(1250, "SIG", out var isError, out var message, out var pump);
		Assert.False(isError);
		Assert.Null(message);
		Assert.Equal(800, pump);
		// Wavelength 1250 lies inside the 1200–1500 output range; motor 5 has no curve, so its
		// value 7 is expected from the neutral position.
		Assert.Equal(new[] { 1.0, 15.5, 2, 29, 5, 7 }, values.OrderBy(v => v.MotorIndex).SelectMany(v => new[] { v.MotorIndex, v.Value }));
	}

	[Theory]
	[InlineData(1600, "SIG", "can not provide")]
	[InlineData(1250, "IDL", "does not exist")]
	[InlineData(1250, "SH-SIG", "requires 2")]
	public void SolverReportsErrors(double wavelength, string interaction, string expected)
	{
		var system = new OpticalSystem { OpticalDevices = new[] { Load() } };
		var values = system.CalculateMotorPositionValues(wavelength, interaction, out var isError, out var message, out var pump);
		Assert.True(isError);
		Assert.Null(values);
		// On error no values are returned and the pump output is -1.
		Assert.Equal(-1, pump);
		Assert.Contains(expected, message);
	}

	[Fact]
	public void IniReadDropsEnclosingQuotes()
	{
		var path = Path.GetTempFileName();
		// The value is written in quotes, and IniReadValue must return it without them.
		File.WriteAllText(path, "[Motors logical parameters]\nNeutral position 1 = \"12\"\n");
		Assert.Equal("12", new IniFile(path).IniReadValue("Motors logical parameters", "Neutral position 1"));
		File.Delete(path);
	}

	[Fact]
	public void PointsOfAnElementWithoutPointsAreNull()
	{
		// An empty element yields null, not an empty collection.
		Assert.Null(Point.ParseCollection(XmlReader.Create(new StringReader("<MotorPosition />"))));
	}

	[Theory]
	[InlineData("800\t1500\t2\t30\t30\n", "", typeof(NullReferenceException))]
	[InlineData("NON-SIG", "NON-FOO", typeof(ArgumentException))]
	[InlineData("OPA/NOPA", "MIXER9", typeof(Exception))]
	[InlineData("\n3\n1\t2", "\nthree\n1\t2", typeof(FormatException))]
	public void MalformedCurveThrows(string find, string replace, Type expected)
	{
		var path = Path.GetTempFileName();
		try
		{
			File.WriteAllText(path, File.ReadAllText(Data + "opa.crv").Replace(find, replace));
			var ex = Record.Exception(() => CurveConverter.LoadTopas3Curve(Data + "device.ini", path));
			Assert.IsType(expected, ex);
		}
		finally
		{
			File.Delete(path);
		}
	}
}
