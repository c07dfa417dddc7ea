// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: setting the output wavelength, answered with Mint's own GrandTopasLogic on the
// active optical and separation configurations. Setting it moves the motors to the result.
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Mint.OpticalSystem;
using Mint.Services;

namespace DeviceServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class WavelengthControlService : IWavelengthControlService
    {
        private readonly DeviceState device;

        public WavelengthControlService(DeviceState device)
        {
            this.device = device;
        }

        public WavelengthCalculationResult CheckIfCanSetOutput(WavelengthDataSingleInteraction wavelengthData)
        {
            return Operation.Answer(() =>
            {
                lock (device.Sync)
                    return device.Calculate(wavelengthData, false);
            }, message => Failed(wavelengthData, message));
        }

        public List<WavelengthCalculationResult> CheckIfCanSetOutputs(List<WavelengthDataSingleInteraction> wavelengthData)
        {
            return Operation.Run(() => wavelengthData.Select(CheckIfCanSetOutput).ToList());
        }

        public WavelengthCalculationResult SetWavelength(WavelengthDataSingleInteraction wavelengthData)
        {
            return Set(wavelengthData, false);
        }

        public WavelengthCalculationResult SetWavelengthForBackground(WavelengthDataSingleInteraction wavelengthData)
        {
            return Set(wavelengthData, true);
        }

        /// <summary>
        /// Refused while a wavelength scan runs.
        /// </summary>
        private WavelengthCalculationResult Set(WavelengthDataSingleInteraction wavelengthData, bool background)
        {
            return Operation.Answer(() =>
            {
                lock (device.Sync)
                {
                    if (device.Scan != null)
                        return Failed(wavelengthData, "A wavelength scan is running.");
                    var result = device.Calculate(wavelengthData, background);
                    if (result.IsSuccess)
                        device.SetOutput(result);
                    return result;
                }
            }, message => Failed(wavelengthData, message));
        }

        public List<BasicInteractionInfo> GetExpandedInteractions()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    var optical = device.Optical.Active;
                    return optical == null ? new List<BasicInteractionInfo>() : GrandTopasLogic.CalculateAllExpandedInteractions(optical.AllInteractions);
                }
            });
        }

        private static WavelengthCalculationResult Failed(WavelengthDataSingleInteraction wavelengthData, string message)
        {
            return new WavelengthCalculationResult(message, false) { Interaction = wavelengthData?.Interaction ?? "", Output = wavelengthData?.Wavelength ?? double.NaN };
        }
    }
}
