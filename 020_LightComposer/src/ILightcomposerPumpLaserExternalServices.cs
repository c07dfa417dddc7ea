/*
 * Declares the pump laser WCF web contract: one GET reads state, and two PUTs change it, one with
 * no body and one taking an integer.
 */
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace LightComposer
{
    [ServiceContract]
    public interface ILightComposerPumpLaserExternalServices
    {
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/Status")]
        [Description("Returns basic information about pump laser state")]
        PumpLaserData GetPumpLaserStatus(); //use-external: get, external

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/TurnOn")]
        [Description("Turns on pump laser with required preset. If pump laser is already operational with correct preset this command takes no effect.")]
        ActionResult TurnOnPumpLaser(); //use-external: put, external

        /// <summary>
        /// pulsePicker is the whole request body, so it must deserialize as an integer; a body such
        /// as 2.5 can't bind to int.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/PulsePickerDivider")]
        [Description("Set pulse picker divider for pump laser. This will affect OPA output too. Valid values are integers. Set to 1 to emit every pulse, 2 to emit every second one, etc.")]
        ActionResult SetPulsePicker(int pulsePicker); //use-external: put, pathended, hidden
    }
}
