/*
 * WCF web contract for controlling a laser through the device. It reads presets and full state,
 * runs a preset by index, goes to standby, and enables or disables output. It also sets the pulse
 * picker divider and attenuator percentage, discovers laser connections by a given IP or by
 * defaults, and chooses the active laser configuration.
 */
using BasicLaserInterface;
using Mint.Laser;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    [ServiceContract]
    public interface ILaserService
    {
        [OperationContract]
        [WebGet(UriTemplate = "/Presets")]
        [Description("Gets laser presets.")]
        List<GeneralPreset> GetPresets();

        [OperationContract]
        [WebGet(UriTemplate = "/State")]
        [Description("Gets laser state.")]
        FullLaserState GetStatus();

        /// <summary>
        /// The index is read from the POST body, as are the divider, percentage and configuration
        /// arguments below.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/ExecutePreset", Method = "POST")]
        [Description("Trigger laser preset execution sequence")]
        void ExecutePreset(int index);

        /// <summary>
        /// Standby, EnableOutput and DisableOutput are parameterless POSTs; the route alone selects
        /// the action.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/Standby", Method = "POST")]
        [Description("Put laser into standby state")]
        void GoToStandby();

        [OperationContract]
        [WebInvoke(UriTemplate = "/EnableOutput", Method = "POST")]
        [Description("Enable output (i.e. open shutter and/or pulse picker depending on prefered method)")]
        void EnableOutput();

        [OperationContract]
        [WebInvoke(UriTemplate = "/DisableOutput", Method = "POST")]
        [Description("Disable output (i.e. clsoe shutter and/or pulse picker depending on prefered method)")]
        void DisableOutput();

        [OperationContract]
        [WebInvoke(UriTemplate = "/PulsePickerDivider", Method = "PUT")]
        [Description("Set pulse picker divider")]
        void SetPulsePickerDivider(int value);

        [OperationContract]
        [WebInvoke(UriTemplate = "/AttenuatorPercentage", Method = "PUT")]
        [Description("Set attenuator percentage")]
        void SetAttenuatorPercentage(double value);

        /// <summary>
        /// Discovery by IP uses PUT with the IP string in the body, while default discovery is a
        /// plain GET.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/FindLasersByIP", Method = "PUT")]
        [Description("Find possible laser connections on IP")]
        List<LaserControlConfiguration> GetLasersByIP(string customIP);

        [OperationContract]
        [WebGet(UriTemplate = "/FindDefaultLasers")]
        [Description("Get default laser configurations")]
        List<LaserControlConfiguration> GetDefaultLasers();

        /// <summary>
        /// Takes a LaserControlConfiguration, the same type that the discovery routes return in
        /// their lists.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/SetupLaser", Method = "PUT")]
        [Description("Set laser configuration")]
        void SetActiveLaserConfiguration(LaserControlConfiguration laser);
    }
}
