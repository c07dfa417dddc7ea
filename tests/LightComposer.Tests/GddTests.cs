/*
 * Runs the compressor's group-delay-dispersion (GDD) logic against a started device.
 * CalculatorInputsViaServer hands CompressorCalculator four things from the device's services: the
 * optical configuration, wavelength checks and motor ranges in units, and it writes the
 * configuration back. The test then checks, at wavelength 1350, the dispersion range and its
 * squeezed form, and the motor position for a GDD of 1000. It checks that
 * OutputHelpers.CalculateOutput refuses a GDD outside the range. Last, it saves, interpolates,
 * lists and clears points of a preset curve. The device is disposed when the using block ends.
 */
using System.Linq;
using System.Threading.Tasks;
using LightComposer;
using LightComposer.OutputControl;
using LightComposer.Setters.OutputSetter.Models;
using Mint.Abstractions.Generic;
using Mint.OpticalSystem;
using Mint.Services;
using Newtonsoft.Json;
using Xunit;

/// <summary>
/// The device's optical model and motors as the GDD calculation reads them, taken from the
/// server as LightComposer's MotorsPositionCalculatorInputsViaLocator takes them through the
/// locator (which needs WPF), with each curve titled after its motor (the GDD dummy curves are
/// found by that title). The configuration is read and written over plain HTTP: Mono's WCF
/// client can't send or receive a Stream body.
/// </summary>
class CalculatorInputsViaServer : IMotorPositionCalculatorInputs
{
    /// <summary>
    /// Every member calls the device's services live, so each call reflects the device's current
    /// state.
    /// </summary>
    readonly Device device;

    public CalculatorInputsViaServer(Device device)
    {
        this.device = device;
    }

    public OpticalDevicesConfiguration GetOpticalConfiguration()
    {
        // The active configuration arrives as the JSON body of a POST sent with an empty body and
        // is deserialized directly.
        var configuration = JsonConvert.DeserializeObject<OpticalDevicesConfiguration>(device.SendRaw("POST", MintServicesPaths.OpticalConfiguration, "/GetActiveConfiguration", ""));
        var motors = device.Services.MotorsService.GetAllProperties().Motors;
        // The lambda captures this one snapshot of motor properties, so later name lookups never
        // see newer titles; an index with no motor is named "Unknown name".
        configuration.GetMotorNameFunc = index => motors.FirstOrDefault(d => d.Index == index)?.Title ?? "Unknown name";
        // Runs after GetMotorNameFunc is set, since it uses that function to fill in the titles.
        configuration.UpdateMotorNames();
        return configuration;
    }

    public void SetOpticalConfiguration(OpticalDevicesConfiguration conf)
    {
        device.SendRaw("PUT", MintServicesPaths.OpticalConfiguration, "/OverwriteActiveConfiguration", JsonConvert.SerializeObject(conf));
    }

    public WavelengthCalculationResult CheckIfCanSetOutput(WavelengthDataSingleInteraction wavelengthData)
    {
        return device.Services.WavelengthControlService.CheckIfCanSetOutput(wavelengthData);
    }

    public DoubleRange GetMotorRangeInUnits(int motorIndex)
    {
        // Single throws unless exactly one motor has this index.
        var motor = device.Services.MotorsService.GetAllProperties().Motors.Single(d => d.Index == motorIndex);
        // Step 0 maps to Affix and the last step to MaximalPosition / Factor + Affix; for example,
        // affix 2, factor 100 and maximum 10000 give 2..102.
        return new DoubleRange(motor.Affix, motor.MaximalPosition / motor.Factor + motor.Affix);
    }
}

[Collection("Device servers")]
public class GddTests
{
    [Fact]
    public async Task Gdd_InRangeMovesTheCompressor_OutOfRangeIsRefused_AndAPresetCurveIsSavedOnTheDevice()
    {
        using (var device = await Device.StartAsync())
        {
            var compressor = new CompressorCalculator(Device.CompressorDevice, new CalculatorInputsViaServer(device));

            var range = compressor.CalculateDispersionRange(Device.Interaction, 1350);
            // The full range at 1350 is -3999..5999; squeezing narrows it to -3900..5900, which is
            // 99 in from each end on this device.
            Assert.Equal(-3999, range.From, 6);
            Assert.Equal(5999, range.To, 6);
            Assert.Equal(new[] { -3900.0, 5900.0 }, new[] { compressor.SqueezeGDDRange(range).From, compressor.SqueezeGDDRange(range).To });

            var positions = compressor.CalculateDispersionPositions(Device.Interaction, 1350, 1000);
            Assert.True(positions.IsSuccess);
            // A GDD of 1000 puts the compressor motor at 20.
            Assert.Equal(20, positions.MotorPositions[Device.CompressorMotor].Position, 6);

            // A GDD of 9000 lies above the range's 5999, so the whole output is refused with the
            // value in its message.
            var refused = OutputHelpers.CalculateOutput(new SetOutputInputs { Wavelength = 1350, GDD = 9000, GDDLogic = SetOutputInputs.GddSetLogic.SuppliedValue },
                null, compressor, Device.Interaction, double.NaN);
            Assert.True(refused.Failed);
            Assert.Equal("Invalid gdd 9000", refused.FailReason);

            var both = OutputHelpers.CalculateOutput(new SetOutputInputs { Wavelength = 1350, GDD = 1000, GDDLogic = SetOutputInputs.GddSetLogic.SuppliedValue },
                null, compressor, Device.Interaction, double.NaN);
            Assert.False(both.Failed);
            Assert.True(both.WillSetWavelength && both.WillSetGDD);
            Assert.Equal(1000, both.GDD);

            // Two points on curve "Short", 1200→2000 and 1500→3000: at 1350, halfway between, the
            // preset is 2500; at 1600, past the last point, it stays at 3000; an unknown curve
            // gives NaN.
            compressor.SavePointAsGDDPresetCurvePoint(Device.Interaction, 1200, "Short", 2000);
            compressor.SavePointAsGDDPresetCurvePoint(Device.Interaction, 1500, "Short", 3000);
            Assert.Equal("Short", Assert.Single(compressor.GetAvailableGDDPresetCurves(Device.Interaction)).Type);
            Assert.Equal(2500, compressor.CalculateGDDPreset(Device.Interaction, 1350, "Short"), 6);
            Assert.Equal(3000, compressor.CalculateGDDPreset(Device.Interaction, 1600, "Short"), 6);
            Assert.True(double.IsNaN(compressor.CalculateGDDPreset(Device.Interaction, 1350, "Long")));

            // After the 1500 point is cleared, only an explicit point counts here, so 1500 gives
            // NaN while 1200 still gives 2000.
            compressor.ClearGDDPresetCurvePoint(Device.Interaction, 1500, "Short");
            Assert.True(double.IsNaN(compressor.GetGDDPresetIfExplicitPointExists(Device.Interaction, 1500, "Short")));
            Assert.Equal(2000, compressor.GetGDDPresetIfExplicitPointExists(Device.Interaction, 1200, "Short"), 6);
        }
    }
}
