/*
 * Declares a WCF web service contract for remote control of the laser, where each operation maps
 * an HTTP verb and URI path to a method. Reads use GET and return status data or a value, while
 * commands use POST or PUT and return an ActionResult. The Description attributes give readable
 * text for each operation.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;



namespace ExternalServices.ExternalServicesV1
{
    [ServiceContract]
    public interface ILightComposerV1MainServices
	{
		[OperationContract]
		[WebInvoke(Method = "GET", UriTemplate = "/Status")]
		[Description("Returns device output status")]
		LightComposer.LightComposerSharedStuff.src.DataServices.NewDeviceOutputData GetStatus();

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/Start")]
        [Description("Turns on pump laser with required preset. If pump laser is already operational with correct preset this command takes no effect.")]
        ActionResult TurnOnPumpLaser();

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/Standby")]
        [Description("Pump laser goes to standby state.")]
        ActionResult StandbyPumpLaser();

        /// <summary>
        /// A divider of 4 emits one pulse in four, and because the pump laser feeds the OPA, its
        /// output follows the same rate.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/PulsePickerDivider")]
        [Description("Set pulse picker divider for pump laser. This will affect OPA output too. Valid values are integers. Set to 1 to emit every pulse, 2 to emit every second one, etc.")]
        ActionResult SetPulsePicker(int pulsePicker);

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/PumpLaserStatus")]
        [Description("Returns basic information about pump laser state")]
        PumpLaserData GetPumpLaserStatus();

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/PumpLaserAttenuator")]
        [Description("Returns pump laser attenuator power percentage")]
        double GetPumpLaserAttenuator();

        /// <summary>
        /// Shares its path with the GET above and differs only by verb; the setting is a
        /// whole-number percentage, while the reading comes back as a double.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/PumpLaserAttenuator")]
        [Description("Returns basic information about pump laser state")]
        ActionResult SetPumpLaserAttenuator(int percentage);
    }
}
