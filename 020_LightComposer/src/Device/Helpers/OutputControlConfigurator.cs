/*
 * Builds output-control objects from the main configuration. It creates an attenuator view model
 * for the first user-visible attenuator. It also creates an OutputServices with a property editor
 * for the configuration, plus a power splitter when 1030 output is allowed.
 */
using System;
using System.Linq;
using LightComposer.Attenuator;
using LightComposer.Configuration;
using LightComposer.OutputControl;
using LightComposer.OutputControl.ChannelSettings;
using LightComposer.PowerSplitter;
using Mint;
using Serilog;
using Garlic;

namespace LightComposer.Device.Helpers
{
    public static class OutputControlConfigurator
    {
        public static AttenuatorViewModel ConfigureAttenuator(LeanLocator topas,
            OutputConfiguration outputConfiguration, ILogger logger)
        {
            // Only the first attenuator with IsUserVisible set is used; when there is none the
            // method returns null.
            var attenuatorConfig = outputConfiguration.MainConfiguration.Attenuators
                .FirstOrDefault(d => d.IsUserVisible);
            if (attenuatorConfig == null)
            {
                return null;
            }


            if (attenuatorConfig.Type == AttenuatorType.MotorSuperUnits)
            {
                // The motor is supplied as a lambda that searches the motor list by MotorIndex
                // when called, yielding null if any link in the chain is null or no motor matches.
                return new AttenuatorViewModel(new AttenuatorControlViaMotorSuperUnits(() =>
                {
                    var motorViewModel = topas?.AllMotorsViewModel?.Motors?.FirstOrDefault(d =>
                        d.Motor?.Index == attenuatorConfig.MotorIndex);
                    return motorViewModel?.Motor;
                }, topas, logger), false);
            }

            // Every type other than MotorSuperUnits throws.
            throw new NotImplementedException(attenuatorConfig.Type.ToString());
        }

        public static OutputServices ConfigureServicesData(Locator topas,
            CompressorCalculator compressorCalculator,
            OutputConfiguration outputConfiguration)
        {
            // The editor is a WPF control, so it is made on the UI thread.
            var outputServices = new OutputServices(topas,
                compressorCalculator)
            {
                ConfigurationEditor = System.Windows.Application.Current.Dispatcher.Invoke(() => new VisualPropertyEditor.PropertyEditor(outputConfiguration.MainConfiguration))
            };

            if (outputConfiguration.MainConfiguration.Allow1030Output)
            {
                // The power splitter receives the PVBS motor index and the named position for the
                // 1030 output from the main configuration.
                outputServices.PowerSplitter =
                    new PowerSplitter.PowerSplitter(
                        topas,
                        outputConfiguration.MainConfiguration.PVBSIndex,
                        outputConfiguration.MainConfiguration.NamedPositionOf1030Output);
            }

            return outputServices;
        }
    }
}
