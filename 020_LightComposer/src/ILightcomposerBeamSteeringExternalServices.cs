/*
 * Declares a WCF web contract for beam steering over HTTP, with no channel parameter on any route.
 * Every operation is a PUT. The two MoveBeam routes differ only in their last segment, and
 * enabling and disabling auto-centering use separate bodiless routes instead of one setter taking
 * a flag.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ComponentModel;

namespace LightComposer
{
    [ServiceContract]
    public interface ILightComposerBeamSteeringExternalServices
    {
        /// <summary>
        /// delay is the whole request body as a bare number, e.g. 12.5 for 12.5 µs.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/QuadrantsExternalTriggerDelay")]
        [Description("Set trigger delay for quadrants in microseconds, valid range is 0.01-300 us. Internal use only.")]
        CanSetOutputData PutQuadrantsExternalTriggerDelay(double delay); //use-external: put, pathended, hidden

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/CenterBeam")]
        [Description("Starts beam centering procedure")]
        ActionResult PutCenterBeam(); //use-external: put, external

        /// <summary>
        /// The mirror number is a fixed path segment, not a parameter: MoveBeam/1 reaches this
        /// method, MoveBeam/2 the next.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/MoveBeam/1")]
        [Description("Moves first beam control mirror to specified positions. Use /Main/Status .BeamMirrorPositions[0] to get current positions")]
        CanSetOutputData MoveFirstBeamMirror(BeamMirrorPosition position); //use-external: put, pathended, hidden

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/MoveBeam/2")]
        [Description("Moves second beam control mirror to specified positions. Use /Main/Status .BeamMirrorPositions[1] to get current positions")]
        CanSetOutputData MoveSecondBeamMirror(BeamMirrorPosition position); //use-external: put, pathended, hidden

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/DisableAutoBeamCentering")]
        [Description("Disables automatic beam centering after setting wavelength or GDD.")]
        ActionResult DisableAutoBeamCentering(); //use-external: put, pathended, hidden

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/EnableAutoBeamCentering")]
        [Description("Enables automatic beam centering after setting wavelength or GDD.")]
        ActionResult EnableAutoBeamCentering(); //use-external: put, pathended, hidden
    }
}
