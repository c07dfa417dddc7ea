/*
 * WCF web contract for general device information and administration. It serves identity fields,
 * failure and message lists, default user preferences, and raw streams for configuration zips,
 * trace logs and hardware configuration. It also sets the model and nickname, passes commands
 * through to the motor board, fakes failures, exits or restarts the application, and overwrites
 * the hardware configuration. Route parameters in braces bind to path segments; every other
 * parameter is read from the request body.
 */
using BasicLaserInterface;
using Mint.Configuration;
using Mint.Laser;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    [ServiceContract]
    public interface IGeneralInformationService
    {
        [OperationContract]
        [WebGet(UriTemplate = "/GeneralInformation")]
        [Description("Gets all general information about this device.")]
        GeneralInformationData GetGeneralInformation();

        /// <summary>
        /// A single-request zip download; the three routes below split a zip export into start,
        /// readiness check and fetch.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/WholeConfigurationAsZip")]
        [Description("Get whole Topas4Server configuration folder zipped up.")]
        System.IO.Stream GetFullServerConfigurationAsZip();

        /// <summary>
        /// EndGet takes its preparationIdentifier from the path; StartGet returns a string and
        /// IsReady checks the same kind of identifier, so a client starts the export, polls
        /// readiness, then fetches the stream.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/EndGetFullServerConfigurationAsZip/{preparationIdentifier}")]
        System.IO.Stream EndGetFullServerConfigurationAsZip(string preparationIdentifier);

        [OperationContract]
        [WebInvoke(UriTemplate = "/StartGetFullServerConfigurationAsZip", Method = "POST")]
        string StartGetFullServerConfigurationAsZip();

        /// <summary>
        /// The route says IsReadyGetFullServerConfigurationAsZip while the method name drops Get;
        /// clients use the route text.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/IsReadyGetFullServerConfigurationAsZip/{preparationIdentifier}")]
        bool IsReadyFullServerConfigurationAsZip(string preparationIdentifier);


        /// <summary>
        /// The command object comes from the POST body, and the reply is a typed response.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/MotorBoardPassTrough", Method = "POST")]
        [Description("Internal use only")]
        PassTroughCommandReponse MotorBoardPassTrough(PassTroughCommand command);

        [OperationContract]
        [WebGet(UriTemplate = "/GeneralInformation/SerialNumber")]
        [Description("Gets serial number of this device.")]
        string GetSerialNumber();

        [OperationContract]
        [WebGet(UriTemplate = "/GeneralInformation/ServerName")]
        [Description("Gets server application name.")]
        string GetServerName();

        [OperationContract]
        [WebGet(UriTemplate = "/GeneralInformation/ServerVersion")]
        [Description("Gets server application version.")]
        string GetServerVersion();

        /// <summary>
        /// Uptime is an int of seconds, which holds up to 2,147,483,647 s, about 68 years.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GeneralInformation/UpTimeInSeconds")]
        [Description("Gets server uptime in seconds.")]
        int GetUptime();

        [OperationContract]
        [WebGet(UriTemplate = "/DefaultUserPreferences")]
        [Description("Gets default values for user preferences.")]
        DefaultUserPreferencesData GetDefaultUserPreferences();

        [OperationContract]
        [WebGet(UriTemplate = "/Failures")]
        [Description("Get last N failures. N is unspecified.")]
        List<GeneralFailure> GetFailures();

        [OperationContract]
        [WebGet(UriTemplate = "/Messages")]
        [Description("Get last N genereral purpose messages. N is unspecified.")]
        List<GeneralPurposeMessage> GetMessages();

        /// <summary>
        /// POST with no body that returns this run's trace log as a raw stream.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/ThisRunTracelog", Method = "POST")]
        System.IO.Stream GetThisRunTracelog();

        /// <summary>
        /// The model and nickname strings arrive in the PUT bodies.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/DeviceModel", Method = "PUT")]
        [Description("Sets device model.")]
        void SetDeviceModel(string model);

        [OperationContract]
        [WebInvoke(UriTemplate = "/Nickname", Method = "PUT")]
        [Description("Sets device nickname.")]
        void SetNickname(string nickname);

        [OperationContract]
        [WebInvoke(UriTemplate = "/AddFakedFailure", Method = "PUT")]
        [Description("Simulates failure on server side. For testing purposes only.")]
        void FakeFailure(string message);

        [OperationContract]
        [WebInvoke(UriTemplate = "/ExitApplication", Method = "PUT")]
        [Description("Exits application. You won't be able to communicate with it after that. Use on your own risk.")]
        void ExitApplication();

        [OperationContract]
        [WebInvoke(UriTemplate = "/RestartApplication", Method = "PUT")]
        [Description("Restarts application.")]
        void RestartApplication();

        /// <summary>
        /// The configuration arrives as the raw request-body stream; the returned string carries
        /// the sanity-check result.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/SetHardwareConfiguration", Method = "PUT")]
        [Description("Overwrites hardware configuration for motors if it passes sanity check. Returns results of sanity check. Empty string means no errors. After overwriting configuration server is immediately restarted.")]
        string SetHardwareConfiguration(System.IO.Stream stream);

        /// <summary>
        /// Obsolete typed variant that deserializes a HardwareConfiguration from the body instead
        /// of reading a raw stream.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/SetHardwareConfiguration_v2", Method = "PUT")]
        [Description("Overwrites hardware configuration for motors if it passes sanity check. Returns results of sanity check. Empty string means no errors. After overwriting configuration server is immediately restarted.")]
        [Obsolete]
        string SetHardwareConfiguration_v2(HardwareConfiguration configuration);

        /// <summary>
        /// GET that returns the hardware configuration as a raw stream, the counterpart of the
        /// setters above.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GetHardwareConfiguration")]
        System.IO.Stream GetHardwareConfiguration();
    }

}
