/*
 * Hosts the application's REST endpoints and decides which remote calls are allowed.
 * InitializeRestServices creates four hosts on one port, each under a serial-number path with its
 * own contract, all served by the same implementation object. CheckRestServicesStatus then treats
 * any null host as a failed start. CheckAllowRemoteControl reads UserPreferences, which must be
 * assigned before it is used.
 */
using BeamPositioning.Models;
using BeamPositioning.Models.Extensions;
using LightComposer.Configuration;
using LightComposer.ExternalServices;
using LightComposer.Preferences;
using Newtonsoft.Json;
using QuadrantsBeamPositioning.Beam;
using SensorHardware.Hamamatsu.QuadrantsNet.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Timers;
using WCFRestHelpGenerator.Generator;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Timer = System.Timers.Timer;

namespace LightComposer.Device.ExternalProcesses
{
    public class RemoteControlLauncher
    {
        public UserPreferences UserPreferences { get; set; }

        public static void OpenRemoteControlHelp(ExtendedOPAConfiguration mainConfiguration, string serialNumber)
        {
            // The help page is always opened on the loopback address with the configured REST
            // port, under the same serial-number and v0 path used by CreateRestService.
            string helpUrl = $"http://127.0.0.1:{mainConfiguration.RestServicesPort}/{serialNumber}/v0/Help/API";
            Process.Start(helpUrl);
        }

        public bool CheckAllowRemoteControl(string address, string httpMethod)
        {
            // A call is allowed when the preference permits remote control, or when it comes from
            // the loopback address, or when it is a GET. For example, a POST from another host is
            // accepted only when AllowRemoteControl is true.
            return UserPreferences.AllowRemoteControl || address == "127.0.0.1" || httpMethod == "GET";
        }


        public WebServiceHost? CreateRestService(int port, string name, Type implementsContract,
            List<IServiceBehavior> restBehaves, OPAExtensionRestService servicesImpl, string serialNumber)
        {
            // For example, serial number "A1" and name "Beam" give the path "A1/v0/Beam".
            var urlPostfix = serialNumber + "/v0/" + name;
            return Utils.RESTHostHelpers.InitializeAndStartWebServiceHostWithNiceHelp(port, urlPostfix, servicesImpl, implementsContract, restBehaves, "LightComposer", new PreMadeObjectsForRestService());
        }
        public static bool CheckRestServicesStatus(List<WebServiceHost?> restServices, ILogger logger)
        {
            var isRestServerStarted = true;
            // Every host is checked, so each null entry logs its own error. An empty list returns
            // true.
            restServices.ForEach(service =>
            {
                if (service == null)
                {
                    isRestServerStarted = false;
                    logger.Error("REST service initialization has failed. Try starting the application with admin rights for the first time.");
                }
            });
            return isRestServerStarted;
        }

        public static List<WebServiceHost?> InitializeRestServices(int port,
	        List<IServiceBehavior> restBehaves, RemoteControlLauncher remoteControlLauncher, string serialNumber, OPAExtensionRestService servicesImpl)
        {
	        // The Help host gets an empty behaviour list, so the behaviours passed in apply only
	        // to the Main, Beam and PumpLaser endpoints.
	        return new List<WebServiceHost?>()
	        {
		        remoteControlLauncher.CreateRestService(port, "Main", typeof(ILightComposerMainExternalServices), restBehaves, servicesImpl, serialNumber),
		        remoteControlLauncher.CreateRestService(port, "Beam", typeof(ILightComposerBeamSteeringExternalServices), restBehaves, servicesImpl, serialNumber),
		        remoteControlLauncher.CreateRestService(port, "PumpLaser", typeof(ILightComposerPumpLaserExternalServices), restBehaves, servicesImpl, serialNumber),
		        remoteControlLauncher.CreateRestService(port, "Help", typeof(ILightComposerAPIHelpPageHiddenInterface), new List<IServiceBehavior>(), servicesImpl, serialNumber),
	        };

        }

    }
}
