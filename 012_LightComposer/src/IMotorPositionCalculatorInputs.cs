/*
 * Declares what a motor position calculation needs from its host: reading and replacing the
 * optical configuration, checking whether a requested output can be set, and each motor's range in
 * units.
 */
using Mint.OpticalSystem;
using Mint.Abstractions;
using Garlic;
using Mint;
using Mint.Services;
using Mint.Abstractions.Generic;

namespace LightComposer
{
    public interface IMotorPositionCalculatorInputs
    {
        OpticalDevicesConfiguration GetOpticalConfiguration();
        void SetOpticalConfiguration(OpticalDevicesConfiguration conf);
        WavelengthCalculationResult CheckIfCanSetOutput(WavelengthDataSingleInteraction wavelengthData);
        DoubleRange GetMotorRangeInUnits(int motorIndex);
    }
}
