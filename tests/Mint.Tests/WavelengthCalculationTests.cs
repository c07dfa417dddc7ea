/*
 * Checks the wavelength calculation end to end on the sample optical and separation files: which
 * motors get positions and how, how curve functions fill the span between points, how conflicting
 * curves combine, how neutral, named and background positions enter, and what failures report.
 * Each test loads fresh configurations, edits them where needed and calls CalculateEverything
 * through one helper with fixed named positions for motors 6 and 7. Curve points take the output
 * value first and the wavelength second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mint.Abstractions;
using Mint.Configuration;
using Mint.OpticalSystem;
using Mint.Services;
using Newtonsoft.Json;
using Xunit;

public class WavelengthCalculationTests
{
    static T Active<T>(string file) where T : IConfigurationManagerClient<T>
    {
        // Single throws unless exactly one configuration carries the active GUID.
        var manager = JsonConvert.DeserializeObject<ConfigurationManager<T>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", file)));
        return manager.GetConfigurations().Single(d => d.GUID == manager.ActiveConfigurationGUID);
    }

    static OpticalDevicesConfiguration Optical() => Active<OpticalDevicesConfiguration>(ConfigurationFileNames.Optical);

    static SeparationDevicesConfiguration Separation() => Active<SeparationDevicesConfiguration>(ConfigurationFileNames.Separation);

    /// <summary>
    /// A new dictionary on each call, so no test sees another's edits.
    /// </summary>
    static Dictionary<int, List<NamedMotorPosition>> Named() => new Dictionary<int, List<NamedMotorPosition>>
    {
        [6] = new List<NamedMotorPosition> { new NamedMotorPosition { Name = "Park", ShortName = "P", Position = 2000 } },
        [7] = new List<NamedMotorPosition> { new NamedMotorPosition { Name = "Wide", Position = 3000 } },
    };

    /// <summary>
    /// CalculateEverything takes the neutral flag before the background flag, the reverse of this
    /// helper's optional parameters.
    /// </summary>
    static WavelengthCalculationResult Calculate(OpticalDevicesConfiguration optical, string interaction, double wavelength, bool background = false, bool neutral = true)
        => GrandTopasLogic.CalculateEverything(optical, Separation(), Named(), interaction, wavelength, neutral, background);

    static Interaction Stage(OpticalDevicesConfiguration optical, string type) => optical.AllInteractions.Single(d => d.Type == type);

    [Fact]
    public void CalculateEverything_GivesEachMotorItsPositionForTheWavelength()
    {
        var result = Calculate(Optical(), "SH-SIG", 600);

        Assert.True(result.IsSuccess, result.Message);
        var positions = result.MotorPositions;
        Assert.Equal(new[] { 1, 2, 3, 5, 6, 7 }, positions.Keys);
        // SH at 600 nm needs a 1200 nm signal: the crystal follows the signal curve (offset 0.5
        // added), the delay adds the SH stage's 5 to the signal's 90.
        Assert.Equal(12.5, positions[1].Position, 9);
        Assert.Equal(95, positions[2].Position, 9);
        // Motor 3 is set by the SH stage itself.
        Assert.Equal(1.2, positions[3].Position, 9);
        Assert.Equal(1.5, positions[5].Position);
        // Motor 6 takes Park's 2000 steps from the named positions; motor 7 gets 1000 rather than
        // Wide's 3000.
        Assert.Equal(new[] { 2000.0, 1000.0 }, new[] { positions[6].Position, positions[7].Position });
        Assert.True(positions[6].IsPositionInSteps && positions[7].IsPositionInSteps && !positions[1].IsPositionInSteps);
        Assert.Equal(MotorPositionDecidedByEnum.NamedPosition, positions[6].DecidedBy);
        Assert.Equal("SH-@", Assert.IsType<CalibrationCurvePointCalculationResult>(positions[3]).Interaction);
        Assert.All(positions.Values, d => Assert.Equal(PositionConflictOption.Overwrite, d.ConflictOption));
        // Device 0 must output the 1200 nm signal that device 1 turns into 600 nm.
        Assert.Equal(1200, result.OpticalDeviceOutputs[0], 6);
        Assert.Equal(600, result.OpticalDeviceOutputs[1]);
        Assert.Equal(new[] { 0 }, result.Messages.Select(d => d.MessengerIndex));
    }

    /// <summary>
    /// None gives 0 inside the segment and the point's value only at it; RightStep still gives 0 at
    /// 10; Linear gives 2.5 at 2.5; SmoothStep at t = 0.25 gives 10 × (3 × 0.0625 − 2 × 0.015625) =
    /// 1.5625.
    /// </summary>
    [Theory]
    [InlineData(CurveFunction.None, 2.5, 0)]
    [InlineData(CurveFunction.None, 10, 10)]
    [InlineData(CurveFunction.RightStep, 10, 0)]
    [InlineData(CurveFunction.Linear, 2.5, 2.5)]
    [InlineData(CurveFunction.SmoothStep, 2.5, 1.5625)]
    public void CurveFunctions_FillTheSegmentEndingAtTheirPoint(CurveFunction function, double wavelength, double expected)
    {
        // The first point only starts the segment; the second point's function decides how 0 to 10
        // is filled.
        var points = new[] { new CurvePoint(0, 0, CurveFunction.Linear), new CurvePoint(10, 10, function) };

        Assert.Equal(expected, points.CalculateOutputAtSpecificWavelength(wavelength), 9);
    }

    [Fact]
    public void SplineInterpolatesThroughItsPointsAndSplineFitFitsThem()
    {
        var spline = new[] { new CurvePoint(0, 0, CurveFunction.Linear), new CurvePoint(10, 10, CurveFunction.Spline), new CurvePoint(0, 20, CurveFunction.Spline) };
        // Values 0, 1, 0, 1, 0 at wavelengths 0 to 4; only the first point is Linear.
        var fit = new[] { 0.0, 1, 0, 1, 0 }.Select((y, x) => new CurvePoint(y, x, x == 0 ? CurveFunction.Linear : CurveFunction.SplineFit)).ToList();

        // Natural cubic spline: second derivative -0.3 at the middle point, zero at the ends.
        Assert.Equal(6.875, spline.CalculateOutputAtSpecificWavelength(5), 9);
        Assert.Equal(10, spline.CalculateOutputAtSpecificWavelength(10), 9);
        // Least-squares cubic of symmetric data: 24/35 - (x - 2)^2 / 7.
        Assert.Equal(24.0 / 35, fit.CalculateOutputAtSpecificWavelength(2), 9);
        Assert.Equal(24.0 / 35 - 1.0 / 7, fit.CalculateOutputAtSpecificWavelength(3), 9);
    }

    [Fact]
    public void Curves_GiveNaNOutsideTheirPointsAndTheInputAtAnOutput()
    {
        // Position 550 at 1100 nm and 800 at 1600 nm.
        var points = new[] { new CurvePoint(550, 1100, CurveFunction.Linear), new CurvePoint(800, 1600, CurveFunction.Linear) };

        Assert.True(double.IsNaN(points.CalculateOutputAtSpecificWavelength(1000)));
        Assert.True(double.IsNaN(new CurvePoint[0].CalculateOutputAtSpecificWavelength(1000)));
        // The inverse lookup: 600 lies a fifth of the way from 550 to 800, so 1100 + 0.2 × 500 =
        // 1200.
        Assert.Equal(1200, CurvePointHelpers.CalculateWavelengthAtSpecificOutput(600, points), 6);
        // 900 is above every point's value, so no wavelength is found.
        Assert.True(double.IsNaN(CurvePointHelpers.CalculateWavelengthAtSpecificOutput(900, points)));
    }

    [Fact]
    public void ConflictOptions_OverwriteReplacesAdditiveAddsForceOverrideWins()
    {
        var optical = Optical();
        // Overwrite makes the SH stage's 5 replace the signal's 90 on motor 2 instead of adding to
        // it.
        Stage(optical, "SH-@").MotorPositionCurves.Single(d => d.MotorIndex == 2).ConflictOption = PositionConflictOption.Overwrite;
        // Forces motor 3 to 7 across 1000–2000 nm even though the SH stage also sets it.
        var forced = new MotorPositionCurve { MotorIndex = 3, ConflictOption = PositionConflictOption.ForceOverrideOutsidePriority };
        forced.Points.Add(new CurvePoint(7, 1000, CurveFunction.Linear));
        forced.Points.Add(new CurvePoint(7, 2000, CurveFunction.Linear));
        Stage(optical, "SIG").MotorPositionCurves.Add(forced);
        // Motor 6 is positioned in steps by a named position, and adding a curve value to it must
        // fail.
        var additiveOnSteps = new MotorPositionCurve { MotorIndex = 6, ConflictOption = PositionConflictOption.Additive };
        additiveOnSteps.Points.Add(new CurvePoint(1, 1000, CurveFunction.Linear));
        additiveOnSteps.Points.Add(new CurvePoint(1, 2000, CurveFunction.Linear));

        // Calculated before the additive curve is added, so only the first two edits count here.
        var result = Calculate(optical, "SH-SIG", 600);
        Stage(optical, "SIG").MotorPositionCurves.Add(additiveOnSteps);
        var mixed = Calculate(optical, "SH-SIG", 600);

        Assert.Equal(5, result.MotorPositions[2].Position, 9);
        Assert.Equal(7, result.MotorPositions[3].Position, 9);
        Assert.False(mixed.IsSuccess);
        Assert.Contains("can't be added", mixed.Message);
    }

    [Fact]
    public void NeutralPositions_AreLeftOutOnRequestAndNamedOnesMustExist()
    {
        var optical = Optical();

        // Computed before the rename below.
        var withoutNeutral = Calculate(optical, "SIG", 1200, neutral: false);
        // Home is not among the named positions, so this neutral position can't be resolved.
        optical.OpticalDevices[0].NeutralPositions[1].NamedPosition = "Home";
        var missingName = Calculate(optical, "SIG", 1200);

        // Without neutral positions only the signal curves' motors 1 and 2 remain.
        Assert.Equal(new[] { 1, 2 }, withoutNeutral.MotorPositions.Keys);
        Assert.False(missingName.IsSuccess);
        Assert.Contains("Home", missingName.Message);
    }

    [Fact]
    public void Background_AddsTheBackgroundOffsetsAndNeedsOne()
    {
        var optical = Optical();
        // SIG's second curve drives motor 2: its 90 at 1200 nm plus 30 gives 120.
        Stage(optical, "SIG").MotorPositionCurves[1].BackgroundOffset = 30;

        var background = Calculate(optical, "SIG", 1200, background: true);
        var idlerBackground = Calculate(optical, "IDL", 2000, background: true);

        Assert.Equal(120, background.MotorPositions[2].Position, 9);
        Assert.False(idlerBackground.IsSuccess);
        Assert.Contains("background", idlerBackground.Message);
    }

    [Theory]
    [InlineData("SH-SIG", 900, "can not provide 900")]
    [InlineData("TH-SIG", 500, "does not exist in optical device 1")]
    [InlineData("X-SH-SIG", 500, "requires optical device 2")]
    [InlineData("", 500, "No interaction")]
    public void UnreachableOutput_FailsWithAMessage(string interaction, double wavelength, string message)
    {
        var result = Calculate(Optical(), interaction, wavelength);

        Assert.False(result.IsSuccess);
        Assert.Contains(message, result.Message);
        // A failed calculation returns no partial positions.
        Assert.Empty(result.MotorPositions);
    }

    [Fact]
    public void EmptyCurve_FailsWithAMessage()
    {
        var optical = Optical();
        Stage(optical, "SIG").MotorPositionCurves[0].Points.Clear();

        var result = Calculate(optical, "SIG", 1200);

        Assert.False(result.IsSuccess);
        // The message names the motor by both index and title.
        Assert.Contains("Motor 1 (Crystal) has no position", result.Message);
    }

    [Fact]
    public void ParametricCurve_GivesItsExpressionOfTheCurveValue()
    {
        var optical = Optical();
        // x is the curve's value at the wavelength, wl the wavelength in nm.
        var parametric = new ParametricMotorPositionCurve { MotorIndex = 4, Expression = "x*2 + wl/1000" };
        parametric.Points.Add(new CurvePoint(1, 1100, CurveFunction.Linear));
        parametric.Points.Add(new CurvePoint(3, 1600, CurveFunction.Linear));
        Stage(optical, "SIG").ParametricMotorPositionCurves.Add(parametric);

        var result = Calculate(optical, "SIG", 1350);

        // At 1350 nm x is halfway from 1 to 3, so 2 × 2 + 1350 / 1000 = 5.35.
        Assert.Equal(2 * 2 + 1.35, result.MotorPositions[4].Position, 9);
    }

    [Fact]
    public void ExpandedInteractions_CombineEachStageWithTheStagesBelowThatCanFeedIt()
    {
        var expanded = GrandTopasLogic.CalculateAllExpandedInteractions(Optical().AllInteractions);

        Assert.Equal(new[] { "SIG", "IDL", "SH-SIG" }, expanded.Select(d => d.Type));
        var sh = expanded[2];
        // The expanded stage keeps its template type as BaseType.
        Assert.Equal("SH-@", sh.BaseType);
        // The SH range is half of the signal's 1100–1600 nm.
        Assert.Equal(new[] { 550.0, 800.0 }, new[] { sh.OutputRange.From, sh.OutputRange.To });
        // The range end is inclusive: calculating at 800 nm succeeds.
        Assert.True(Calculate(Optical(), sh.Type, sh.OutputRange.To).IsSuccess);
    }
}
