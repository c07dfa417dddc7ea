using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Mint.OpticalSystem;

namespace Mint.Services
{
    /// <summary>
    /// Contract for setting the output wavelength: what each motor does for a wavelength and
    /// interaction, and setting it.
    /// </summary>
    [ServiceContract]
    public interface IWavelengthControlService
    {
        /// <summary>
        /// Calculates only; no motor moves.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/CheckIfCanSetOutput", Method = "POST")]
        [Description("Calculates motor positions for the wavelength and interaction without moving anything.")]
        WavelengthCalculationResult CheckIfCanSetOutput(WavelengthDataSingleInteraction wavelengthData);

        /// <summary>
        /// One result per request, in the same order.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/CheckIfCanSetOutputs", Method = "POST")]
        [Description("Calculates motor positions for several wavelengths and interactions without moving anything.")]
        List<WavelengthCalculationResult> CheckIfCanSetOutputs(List<WavelengthDataSingleInteraction> wavelengthData);

        [OperationContract]
        [WebInvoke(UriTemplate = "/SetWavelength", Method = "POST")]
        [Description("Sets the wavelength with the interaction; motors start moving if the calculation succeeds.")]
        WavelengthCalculationResult SetWavelength(WavelengthDataSingleInteraction wavelengthData);

        /// <summary>
        /// As SetWavelength, with each motor curve's background offset applied.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/SetWavelengthForBackground", Method = "POST")]
        [Description("Sets the wavelength for a background measurement of the interaction.")]
        WavelengthCalculationResult SetWavelengthForBackground(WavelengthDataSingleInteraction wavelengthData);

        [OperationContract]
        [WebGet(UriTemplate = "/ExpandedInteractions")]
        [Description("Gets every interaction the optical configuration can give, with its output range.")]
        List<BasicInteractionInfo> GetExpandedInteractions();
    }
}
