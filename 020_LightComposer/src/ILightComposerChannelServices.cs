/*
 * Declares a WCF web contract for per-channel control over HTTP. Each operation pairs a verb with
 * a URI template, and the text after the literal Ch prefix binds to the string parameter
 * channelId. Setters read one payload object from the request body and return CanSetOutputData or
 * ActionResult, while getters return plain values or data objects. A few routes at the root serve
 * device-wide status, info and a help page instead of a channel.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ComponentModel;
using LightComposer.GlobalHelpers;
using LightComposer.LightComposerSharedStuff.src.DataServices;
using LightComposer.OutputControl.ChannelSettings;

namespace LightComposer
{
    [ServiceContract]
    public interface ILightComposerChannelServices
    {
        /// <summary>
        /// A PUT to Ch2/Wavelength binds channelId to "2" and reads NewWavelengthData from the
        /// body. A GET on the same template reaches GetWavelength, since WCF dispatches on verb and
        /// template together.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "Ch{channelId}/Wavelength")]
        [Description(
            "Set new wavelength in nanometers. GDD value will be selected by default logic. Interaction is optional.")]
        CanSetOutputData PutWavelength(NewWavelengthData data, string channelId); //use-external: put, pathended

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Ch{channelId}/Wavelength")]
        [Description("Get current wavelength for provided channel")]
        double GetWavelength(string channelId); //use-external: get, pathended


        /// <summary>
        /// Shares its template with PutGDD; only the HTTP verb tells the two apart.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Ch{channelId}/GDD")]
        [Description("Get current GDD for provided channel")]
        double GetGDD(string channelId); //use-external: get, pathended

        /// <summary>
        /// global:: makes the compiler resolve DispersionData from the root namespace, so a
        /// same-named type in LightComposer or the imported namespaces can't be chosen instead.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "Ch{channelId}/GDD")]
        [Description(
            "Set new GDD for currently set wavelength in fs^2")]
        CanSetOutputData PutGDD(global::DispersionData data, string channelId); //use-external: put, pathended

        /// <summary>
        /// Both wavelength and GDD arrive in one body, so one request sets both instead of
        /// PutWavelength followed by PutGDD.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "Ch{channelId}/WavelengthAndGDD")]
        [Description("Set new wavelength in nanometers with supplied GDD value.")]
        CanSetOutputData PutWavelengthWithGDD(WavelengthAndDispersionData data, string channelId); //use-external: put, pathended
        
        /// <summary>
        /// GET and PUT on this template read and write the target value; the measured value has its
        /// own route below.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Ch{channelId}/TargetAttenuatorPercentage")]
        [Description("Gets target attenuator value in percentages")]
        double GetTargetAttenuatorPercentage(string channelId); //use-external: get, pathended
        
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "Ch{channelId}/TargetAttenuatorPercentage")]
        [Description("Sets target attenuator value in percentages")]
        ActionResult SetTargetAttenuatorPercentage(AttenuatorData attenuatorData, string channelId); //use-external: put, pathended

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Ch{channelId}/ActualAttenuatorPercentage")]
        [Description("Get current GDD for provided channel")]
        double GetActualAttenuatorPercentage(string channelId); //use-external: get, pathended
        
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Ch{channelId}/IsOutputEnabled")]
        [Description("Get shutter state for provided channel")]
        bool GetShutterState(string channelId); //use-external: get, pathended
        
        /// <summary>
        /// POST with no body, so the channel id in the path is the only input. EnableOutput and
        /// CloseOutput are separate routes, not one toggle.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Ch{channelId}/EnableOutput")]
        [Description("Opens emission shutter")]
        ActionResult OpenShutter(string channelId); //use-external: post, pathended
        
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Ch{channelId}/CloseOutput")]
        [Description("Closes emission shutter")]
        ActionResult CloseShutter(string channelId); //use-external: post, pathended

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Ch{channelId}/Ranges")]
        [Description("Gets Wavelength and GDD ranges")]
        ChannelRanges GetChannelRange(string channelId); //use-external: get, pathended

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Ch{channelId}/Presets")]
        [Description("Gets Wavelength and GDD ranges")]
        PresetsData GetPresets(string channelId); //use-external: get, pathended

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Ch{channelId}/BeamSteering/CenterBeam")]
        [Description("Starts beam centering procedure")]
        ActionResult PutCenterBeam(string channelId); //use-external: post, pathended
        
        /// <summary>
        /// Distinct from the POST above because CenterBeam adds a path segment; only the
        /// BeamSteering prefix is shared.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Ch{channelId}/BeamSteering")]
        [Description("Starts beam centering procedure")]
        OutputBeamStabilizationSettings GetOutputBeamStabilizationSettings(string channelId);

        /// <summary>
        /// PUT and GET on BeamSteering/Auto form a pair, and the setter returns
        /// AutoBeamSteeringData, so the response can carry the resulting setting.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "Ch{channelId}/BeamSteering/Auto")]
        [Description(
            "Sets automatic beam centering after setting wavelength or GDD is enabled.")]
        AutoBeamSteeringData SetAutoBeamCentering(AutoBeamSteeringData autoBeamSteeringData, string channelId); //use-external: put, pathended
        
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Ch{channelId}/BeamSteering/Auto")]
        [Description(
            "Gets if automatic beam centering after setting wavelength or GDD is enabled.")]
        AutoBeamSteeringData GetAutoBeamCentering(string channelId); //use-external: get, pathended
        
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Ch{channelId}/BeamSteering/ExternalTriggerDelay")]
        [Description("Gets trigger delay for quadrants in microseconds")]
        double GetQuadrantsExternalTriggerDelay(string channelId); //use-external: get, pathended

        /// <summary>
        /// delay is the only parameter not in the path, so it is the whole request body: a bare
        /// number such as 12.5 for 12.5 µs.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "Ch{channelId}/BeamSteering/ExternalTriggerDelay")]
        [Description("Set trigger delay for quadrants in microseconds, valid range is 0.01-300 us. Internal use only.")]
        CanSetOutputData PutQuadrantsExternalTriggerDelay(double delay, string channelId); //use-external: put, pathended, hidden

        /// <summary>
        /// BeamMirrorPosition comes from the body; the target channel comes from the path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Ch{channelId}/BeamSteering/MoveBeam")]
        [Description("Moves second beam control mirror to specified positions. Use /Main/Status .BeamMirrorPositions to get current positions")]
        CanSetOutputData MoveBeamMirror(BeamMirrorPosition mirrorPosition, string channelId); //use-external: post, pathended, hidden
        
        /// <summary>
        /// Ch{channelId} has one segment, so Ch1 lands here while Ch1/Wavelength matches a longer
        /// template. Bare, also the default, leaves the response unwrapped.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Ch{channelId}", BodyStyle = WebMessageBodyStyle.Bare)]
        [Description("HTM  help page. Not a part of the API.")]
        ChannelData GetChannelStatus(string channelId);    //use-external: get, pathended

        /// <summary>
        /// A Stream return is written out as the raw response body instead of being serialized as
        /// an object.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/", BodyStyle = WebMessageBodyStyle.Bare)]
        [Description("HTM  help page. Not a part of the API.")]
        System.IO.Stream GetHelpPage();

        /// <summary>
        /// Device-wide, with no channel in the path; it returns NewDeviceOutputData, not the
        /// DeviceOutputData of the main contract's /Status.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/Status")]
        [Description("Returns device output status")]
        NewDeviceOutputData GetStatus(); //use-external get

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/Info")]
        [Description("Returns general information about device - SN, application version, etc")]
        DeviceGeneralInfo GetGeneralInfo(); //use-external get

    }
}
