/*
 * Checks that SetOutputResult keeps every failure reason, that a new wavelength with no GDD
 * sources asks for the wavelength alone, and that CalculateOutput refuses a wavelength when no
 * interaction is given.
 */
using LightComposer.OutputControl;
using LightComposer.Setters.OutputSetter.Models;
using Xunit;

public class OutputSettingTests
{
    [Fact]
    public void EveryFailReasonIsKept()
    {
        var result = new SetOutputResult();
        Assert.True(result.IsSuccess);

        result.Fail("Cancelled");
        // A second Fail keeps the first reason and appends the new one after "; ".
        result.Fail("Compressor motors failed to reach target");

        Assert.True(result.Failed);
        Assert.Equal("Cancelled; Compressor motors failed to reach target", result.FailReason);
    }

    [Fact]
    public void WavelengthWithoutGddSettingsAsksForTheWavelengthOnly()
    {
        // With no GDD sources and NaN, the inputs carry GDDLogic None, so only the wavelength is
        // set.
        var input = OutputHelpers.GetOutputSettingsForNewWavelength(1400, null, null, null, double.NaN);

        Assert.Equal(1400, input.Wavelength);
        Assert.Equal(SetOutputInputs.GddSetLogic.None, input.GDDLogic);
    }

    [Fact]
    public void WavelengthWithoutInteractionIsRefusedWithItsMessage()
    {
        // An empty interaction and null calculators make the wavelength invalid, so nothing will
        // be set and the reason names the value.
        var result = OutputHelpers.CalculateOutput(new SetOutputInputs { Wavelength = 5000 }, null, null, "", double.NaN);

        Assert.True(result.Failed);
        Assert.False(result.WillSetWavelength);
        Assert.Equal("Invalid wavelength 5000", result.FailReason);
    }
}
