/*
 * Implements the calculator inputs by delegating to a locator. Output checks go to its wavelength
 * control service, configuration reads come from its editor view model, and configuration writes
 * go through its optical configuration service. Motor ranges are read from its motors view model.
 */
using System;
using System.Linq;
using Mint.Abstractions;
using Mint.Abstractions.Generic;
using Mint.OpticalSystem;
using Mint.Services;
using Newtonsoft.Json;

namespace LightComposer
{
    public class MotorsPositionCalculatorInputsViaLocator : IMotorPositionCalculatorInputs
    {
        private Garlic.Locator Topas { get; }
        public MotorsPositionCalculatorInputsViaLocator(Garlic.Locator topas)
        {
            this.Topas = topas;
        }

        public WavelengthCalculationResult CheckIfCanSetOutput(WavelengthDataSingleInteraction wavelengthData)
        {
            return Topas.ServicesProvider.WavelengthControlService.CheckIfCanSetOutput(wavelengthData);
        }

        public DoubleRange GetMotorRangeInUnits(int motorIndex)
        {
            // First throws when no motor has the given index; the other motor lookups use
            // FirstOrDefault instead.
            var motor = Topas.AllMotorsViewModel.Motors.First(d => d.Motor.Index == motorIndex).Motor;
            return new DoubleRange(motor.MinimalPositionInUnits, motor.MaximalPositionInUnits);
        }

        public OpticalDevicesConfiguration GetOpticalConfiguration()
        {
            return Topas.EditorViewModel.OpticalConfiguration;
        }

        public void SetOpticalConfiguration(OpticalDevicesConfiguration conf)
        {
            // The configuration is serialized to JSON with Newtonsoft, and its UTF-8 bytes are
            // passed as a stream to the service, which overwrites the active configuration.
            var confString = JsonConvert.SerializeObject(conf);
            var confStream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(confString));
            Topas.ServicesProvider.OpticalConfigurationService.OverwriteActiveConfiguration(confStream);
        }
    }
}
