/*
 * Exercises PowerMeterConfigurationViewModel, which edits a PowerMeterConfiguration in place.
 * Calibration import parses ImportText into a curve for ImportTargetInteraction and reuses the
 * existing curve of that interaction. A parse failure leaves the configuration untouched and
 * reports the problem in ImportMessage. Reading the last measurement looks up the configuration's
 * Index in the state returned by an IPowerMetersService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garlic;
using Mint.Sensing;
using Mint.Services;
using Xunit;

public class PowerMeterConfigurationTests
{
    /// <summary>
    /// Stub whose GetState hands back the State list itself, so a test can add or remove meters
    /// after the view model is built and the next read sees the change.
    /// </summary>
    class PowerMeters : IPowerMetersService
    {
        public List<PowerMeterData> State { get; } = new List<PowerMeterData>();

        public List<PowerMeterData> GetState() => State;
    }

    [Fact]
    public void CalibrationIsImported_ThenReplacesThePointsOfTheSameInteraction()
    {
        var meter = new PowerMeterConfiguration { Index = 1, Name = "Output" };
        var viewModel = new PowerMeterConfigurationViewModel(meter, new PowerMeters());

        viewModel.ImportTargetInteraction = "SIG";
        // The text mixes a header line, tab, semicolon, comma and space separators, an empty line
        // and unsorted wavelengths. The assertions below expect only the three numeric lines as
        // points, sorted by input: 1100, 1300, 1600.
        viewModel.ImportText = "wavelength\tfactor\n1600\t1.2\n1100;0.9\n\n1300, 1.05\n";
        viewModel.ImportCalibrationCommand.Execute(null);

        var curve = Assert.Single(meter.CalibrationCurves);
        Assert.Same(curve, viewModel.SelectedCalibrationCurve);
        Assert.Equal("SIG", curve.TargetInteraction);
        Assert.Equal(new[] { 1100.0, 1300, 1600 }, curve.Points.Select(d => d.Input));
        Assert.Equal(new[] { 0.9, 1.05, 1.2 }, curve.Points.Select(d => d.Output));

        // Offset is set on the existing curve so the next import shows whether that curve object
        // is kept (Offset stays 0.1) or replaced.
        curve.Offset = 0.1;
        viewModel.ImportText = "1200 1.5";
        viewModel.ImportCalibration();
        Assert.Same(curve, Assert.Single(meter.CalibrationCurves));
        Assert.Equal(1200, Assert.Single(curve.Points).Input);
        Assert.Equal(0.1, curve.Offset);

        // An empty target interaction differs from "SIG", so this import adds a second curve, and
        // the new curve becomes the selected one.
        viewModel.ImportTargetInteraction = "";
        viewModel.ImportCalibration();
        Assert.Equal(2, meter.CalibrationCurves.Count);
        Assert.Equal("For all interactions", viewModel.SelectedCalibrationCurve.TargetInteractionOfDefault);
    }

    [Fact]
    public void TextWithALineThatIsNoPoint_ChangesNothing()
    {
        var meter = new PowerMeterConfiguration();
        // A null meters service is passed because only import is exercised here.
        var viewModel = new PowerMeterConfigurationViewModel(meter, null);

        // The second line has a non-numeric factor. The message names that line, and the final
        // Assert.Empty shows that even the valid first line was not stored.
        viewModel.ImportText = "1100 0.9\n1200 high";
        viewModel.ImportCalibration();
        Assert.Contains("Line 2", viewModel.ImportMessage);

        viewModel.ImportText = "no numbers here";
        viewModel.ImportCalibration();
        Assert.Equal("No calibration point found.", viewModel.ImportMessage);
        Assert.Empty(meter.CalibrationCurves);
    }

    [Fact]
    public void LastReadingOfTheMeter_IsReadFromTheDevice()
    {
        var meters = new PowerMeters();
        // The entry with Index 0 belongs to another meter; only the entry matching the
        // configuration's Index 2 may be read.
        meters.State.Add(new PowerMeterData { Index = 0, LastMeasured = new MeasuredOutputValue { Value = 1 } });
        meters.State.Add(new PowerMeterData { Index = 2, LastMeasured = new MeasuredOutputValue { Value = 3.5, Interaction = "SIG", IsValid = true } });
        var viewModel = new PowerMeterConfigurationViewModel(new PowerMeterConfiguration { Index = 2 }, meters);

        viewModel.ReadLastMeasuredCommand.Execute(null);
        Assert.Equal(3.5, viewModel.LastMeasured.Value);
        Assert.Equal("SIG", viewModel.LastMeasured.Interaction);
        Assert.Equal("", viewModel.ReadingMessage);

        // With the Index 2 entry gone, the next read clears LastMeasured instead of keeping the
        // old value, and says that no meter 2 exists.
        meters.State.RemoveAt(1);
        viewModel.ReadLastMeasured();
        Assert.Null(viewModel.LastMeasured);
        Assert.Contains("no power meter 2", viewModel.ReadingMessage);
    }
}
