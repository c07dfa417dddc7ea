/*
 * Declares the main WCF web contract: device status and info, pump standby, wavelength and GDD
 * setters, shutter control, calibrated ranges and beam centering. Setters use PUT with at most one
 * body object and return CanSetOutputData or ActionResult, and range queries return RangeData.
 * Wavelength and GDD can be set separately, together, or through preset curves, each on its own
 * route.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ComponentModel;

namespace LightComposer
{
    [ServiceContract]
    public interface ILightComposerMainExternalServices
    {
        /// <summary>
        /// Returns DeviceOutputData, while the channel contract's /Status returns
        /// NewDeviceOutputData; each template resolves against its own hosting address.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/Status")]
        [Description("Returns device output status")]
        DeviceOutputData GetStatus(); //use-external: get, external

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/Info")]
        [Description("Returns general information about device - SN, application version, etc")]
        DeviceGeneralInfo GetGeneralInfo(); //use-external: get, external

        /// <summary>
        /// PUT with no body; the ActionResult is the caller's only feedback.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/Standby")]
        [Description("Pump laser goes to standby state.")]
        ActionResult StandbyPumpLaser(); //use-external: put, pathended, hidden

        /// <summary>
        /// Takes WavelengthData, whereas the channel contract's wavelength PUT takes
        /// NewWavelengthData.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/Wavelength")]
        [Description("Set new wavelength in nanometers. GDD value will be selected by default logic. Interaction is optional.")]
        CanSetOutputData PutWavelength(WavelengthData data); //use-external: put, pathended, hidden

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/WavelengthAndGDDByPreset")]
        [Description("Set new wavelength in nanometers. GDD value will be calculated from the supplied GDD preset curve. Interaction is optional.")]
        CanSetOutputData PutWavelengthWithGDDPreset(WavelengthWithDispersionPresetData data); //use-external: put, pathended, hidden

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/WavelengthAndGDD")]
        [Description("Set new wavelength in nanometers with supplied GDD value. Interaction is optional.")]
        CanSetOutputData PutWavelengthWithGDD(WavelengthAndDispersionData data); //use-external: put, pathended, hidden

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/GDD")]
        [Description("Set new GDD for currently set wavelength in fs^2")]
        CanSetOutputData PutGDD(DispersionData data); //use-external: put, pathended, hidden

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/GDDByPreset")]
        [Description("Set new GDD for currently set wavelength using supplied GDD preset curve.")]
        CanSetOutputData PutGDDByPreset(DispersionPresetSelectionData data); //use-external: put, pathended, hidden

        /// <summary>
        /// No body and no channel: unlike the channel contract's POST EnableOutput, this PUT names
        /// no single channel.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/OpenShutters")]
        [Description("Open all shutters required for output to leave device.")]
        ActionResult PutShutterOpen(); //use-external: put, external

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/CloseShutters")]
        [Description("Closes all  shutters.")]
        ActionResult PutShutterClosed(); //use-external: put, external

        /// <summary>
        /// Needs no input, so a GET is enough; GDDRange below needs a wavelength and can't be a
        /// GET.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/CurrentGDDRange")]
        [Description("Returns calibrated GDD range for currently set wavelength")]
        RangeData CurrentGDDRange(); //use-external get, external

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/WavelengthRange")]
        [Description("Returns calibrated wavelength range. This value won't change in day-to-day operation.")]
        RangeData WavelengthRange(); //use-external get, external

        /// <summary>
        /// POST because the wavelength comes in the request body, which WCF doesn't accept on GET
        /// operations. The result is the range for that wavelength.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/GDDRange")]
        [Description("Returns calibrated GDD range for specific wavelength")]
        RangeData GDDRange(WavelengthData data); //use-external post, external

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/CenterBeam")]
        [Description("Starts beam centering procedure")]
        ActionResult PutCenterBeam(); //use-external: put, pathended
    }
}
