/*
 * Chooses the starting wavelength from the device, falling back to a given value.
 */
using Garlic;
using Serilog;

namespace LightComposer.Device.WavelengthHelpers;

public static class WavelengthHelper
{
    public static double GetInitialOutput(Locator topas, double initialWavelength)
    {
        var initialWavelengthForTopasOutput = initialWavelength;

        // The device reading is used only when the device is connected, has no hardware failure
        // and reports a positive wavelength. For example, a reading of 0 keeps initialWavelength.
        if (topas.ServicesProvider.IsConnected && !topas.ServicesProvider.HasHardwareFailure)
        {
            var currentWavelength = topas.OutputControlViewModel.OpticalOutput.Wavelength;

            if (currentWavelength > 0)
            {
                initialWavelengthForTopasOutput = currentWavelength;
            }
        }

        return initialWavelengthForTopasOutput;
    }
}
