/*
 * Tests MotorConfigurationChecker.CheckSanity. It returns "" for the sample motors file; otherwise
 * it returns one "Error: " line per fault, joined by Environment.NewLine. The first test stacks
 * three faults and asserts the exact order of the lines. The theory puts one fault at a time into
 * a fresh copy of the same file and expects exactly that fault's message.
 */
using System;
using System.IO;
using Mint.Abstractions;
using Mint.Configuration;
using Newtonsoft.Json;
using Xunit;

public class MotorConfigurationSanityCheckTests
{
    static HardwareConfiguration LoadMotors() => JsonConvert.DeserializeObject<HardwareConfiguration>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", ConfigurationFileNames.Motors)));

    static string[] Lines(string text) => text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);

    [Fact]
    public void SaneConfigurationPasses_EveryFaultGetsItsOwnLine()
    {
        var configuration = LoadMotors();
        Assert.Equal("", new MotorConfigurationChecker().CheckSanity(configuration));

        // Three faults at once: the demo motor takes index 1, which Crystal 1 already has; the
        // piezo motor moves to board 7, which does not exist; Crystal 1 gets factor 0.
        configuration.Motors[2].Index = 1;
        configuration.Motors[1].MotorBoardIndex = 7;
        configuration.Motors[0].Factor = 0;

        Assert.Equal(new[]
        {
            "Error: Motors \"Crystal 1\", \"Demo\" share index 1.",
            "Error: Motor 1 \"Crystal 1\" has factor 0; it must be a finite number other than 0.",
            "Error: Motor 2 \"Mirror X\" is on motor board 7, which is not in the configuration."
        }, Lines(new MotorConfigurationChecker().CheckSanity(configuration)));
    }

    [Theory]
    [InlineData("boards", "2 motor boards share index 0.")]
    [InlineData("addresses", "Motor boards 0, 1 share address 192.168.0.11.")]
    [InlineData("type", "Motor 3 \"Demo\" has no hardware type.")]
    [InlineData("settings", "Motor 3 \"Demo\" has hardware type Eth_V0 but lacks the Eth_V0 settings.")]
    [InlineData("socket", "Motor 1 \"Crystal 1\" is not connected to a socket.")]
    [InlineData("sharedSocket", "Motors 1, 5 share socket M1 of section 0 on motor board 0.")]
    [InlineData("maximum", "Motor 2 \"Mirror X\" has maximal position 0; it must be above 0.")]
    [InlineData("velocity", "Motor 2 \"Mirror X\" has minimal velocity 20 above maximal velocity 10.")]
    [InlineData("named", "Motor 1 \"Crystal 1\" has named position \"Out\" at 200001, outside 0..200000.")]
    [InlineData("range", "Motor 1 \"Crystal 1\" has a forbidden range without a number.")]
    public void EachFault_IsReported(string fault, string expected)
    {
        var configuration = LoadMotors();
        var eth = configuration.Motors[0];
        var piezo = configuration.Motors[1];
        var demo = configuration.Motors[2];
        switch (fault)
        {
            // The piezo motor moves to board 0 too, so that the board that is renumbered away
            // leaves no motor on a missing board and only the shared board index is reported.
            case "boards": configuration.MotorBoards[1].Index = 0; piezo.MotorBoardIndex = 0; break;
            case "addresses": configuration.MotorBoards[1].Address = "192.168.0.11"; break;
            case "type": demo.HardwareType = MotorsHardwareType.Invalid; break;
            // The demo motor is a plain MotorConfiguration, so calling it Eth_V0 lacks the Eth
            // settings; the socket is given so that a missing socket is not reported as well.
            case "settings": demo.HardwareType = MotorsHardwareType.Eth_V0; demo.Socket = MotorBoardSocket.M2; break;
            case "socket": eth.Socket = MotorBoardSocket.None; break;
            // The new motor uses the same board and socket as Crystal 1 and gets a maximum of
            // 1000, so the shared socket is its only fault.
            case "sharedSocket": configuration.Motors.Add(new EthV0MotorConfiguration { Index = 5, Title = "Crystal 2", MotorBoardIndex = 0, Socket = MotorBoardSocket.M1, MaximalPosition = 1000 }); break;
            case "maximum": piezo.MaximalPosition = 0; break;
            case "velocity": piezo.MinimalVelocity = 20; piezo.MaximalVelocity = 10; break;
            // 200001 lies one step beyond the motor's maximal position of 200000.
            case "named": eth.NamedPositions[0].Position = 200001; break;
            case "range": eth.ForbiddenRanges.Add(new ForbiddenMotorPositionRange { From = double.NaN, To = 3 }); break;
        }

        Assert.Equal("Error: " + expected, new MotorConfigurationChecker().CheckSanity(configuration));
    }
}
