/*
 * Converts an old Topas3 ini file and its curve files into hardware, optical and separation
 * configurations, and checks the result by running the wavelength calculation on it. A second test
 * covers an ini naming a curve file that does not exist, and a curve file that cannot be parsed.
 */
using System;
using System.IO;
using System.Linq;
using Mint.Hardware.Topas3;
using Mint.OpticalSystem;
using Xunit;

public class Topas3ConversionTests
{
    static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "topas3");

    [Fact]
    public void ConvertFromTopas3IniFile_GivesHardwareOpticalAndSeparationConfigurations()
    {
        var result = Topas3ToTopas4ConfigurationConverter.ConvertFromTopas3IniFile(Path.Combine(Folder, "device.ini"));

        Assert.Equal("T3-1234", result.SerialNumber);
        // The serial number doubles as the address of the single motor board.
        Assert.Equal("T3-1234", result.HardwareConfiguration.MotorBoards.Single().Address);
        Assert.Equal(new[] { 1, 2, 5 }, result.HardwareConfiguration.Motors.Select(d => d.Index));
        var crystal = result.HardwareConfiguration.Motors[0];
        Assert.Equal(new[] { 32.0, 10 }, new[] { crystal.Factor, crystal.Affix });
        // A motor without a stored factor and affix gets 1 and 0.
        Assert.Equal(new[] { 1.0, 0 }, new[] { result.HardwareConfiguration.Motors[1].Factor, result.HardwareConfiguration.Motors[1].Affix });
        Assert.Empty(result.SeparationDevicesConfiguration.SeparationDevices);

        var device = result.OpticalDevicesConfiguration.OpticalDevices.Single();
        Assert.Equal("OPA/NOPA", device.Title);
        Assert.Equal(7, device.NeutralPositions.Single(d => d.MotorIndex == 5).Position);

        // The offsets of the old curve are folded into the positions: 10 + 0.5 at 1200 nm.
        var calculated = GrandTopasLogic.CalculateEverything(result.OpticalDevicesConfiguration, result.SeparationDevicesConfiguration, null, "SIG", 1250, true, false);
        Assert.True(calculated.IsSuccess, calculated.Message);
        // Motor 5's 7 is its neutral position.
        Assert.Equal(new[] { 15.5, 29, 7 }, new[] { 1, 2, 5 }.Select(d => calculated.MotorPositions[d].Position));
        // A wavelength the converted curves do not reach, 1600 nm, must fail.
        Assert.False(GrandTopasLogic.CalculateEverything(result.OpticalDevicesConfiguration, result.SeparationDevicesConfiguration, null, "SIG", 1600, true, false).IsSuccess);
    }

    [Fact]
    public void MissingCurveFileAndUnreadableCurve_AreReported()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        try
        {
            // An ini line naming a missing curve file makes the whole conversion throw rather than
            // skip that curve.
            File.WriteAllText(Path.Combine(folder, "device.ini"), "Serial number = X\nCurve 1 = missing.crv\n");
            Assert.Throws<FileNotFoundException>(() => Topas3ToTopas4ConfigurationConverter.ConvertFromTopas3IniFile(Path.Combine(folder, "device.ini")));

            File.WriteAllText(Path.Combine(folder, "bad.crv"), "3.0\nNOT A STAGE\n");
            // An unparseable curve gives null rather than throwing.
            Assert.Null(Topas3ToTopas4ConfigurationConverter.ConvertSingleCurve(Path.Combine(folder, "bad.crv")));
            // This curve comes from the shared data folder, not the temporary one.
            Assert.Equal("SIG", Topas3ToTopas4ConfigurationConverter.ConvertSingleCurve(Path.Combine(Folder, "opa.crv")).Interactions.Single().Type);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
