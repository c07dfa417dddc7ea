/*
 * Hosts and checks the REST remote-control interface. It builds six WebServiceHost instances on
 * one port for the v1 and v0 endpoints, each address prefixed with the device serial number. It
 * also reports whether every host started, decides whether a request may proceed, and opens the
 * API help page. All v1 hosts share one service object, and all v0 hosts share another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel.Web;
using Utils;
using WCFRestHelpGenerator.Generator;
using ExternalServices;
using ExternalServices.ExternalServicesV1;
using Garlic;
using LightComposer.Configuration;
using LightComposer.ExternalServices;
using Serilog;

namespace LightComposer.Device.Helpers.ExternalProcesses
{
    public class RemoteControl
    {
        public IEnumerable<WebServiceHost> RestServices { get; set; }
        public ExtendedOPAConfiguration MainConfiguration { get; set; }

        public bool IsRestServerStarted { get; set; }

        public static void OpenRemoteControlHelp(ExtendedOPAConfiguration mainConfiguration,
            string serialNumber)
        {
            // The help URL uses the loopback address, the configured port and the serial number,
            // matching the /v0/Help host that InitializeV1RestServices registers.
            Process.Start("http://127.0.0.1:" + mainConfiguration.RestServicesPort + "/" +
                          serialNumber + "/v0/Help/API");
        }

        public bool CheckAllowRemoteControl(string address, string httpMethod)
        {
            return MainConfiguration.AllowRemoteControl || address == "127.0.0.1" ||
                   httpMethod == "GET";
        }

        private WebServiceHost CreateRestService(int port, string name, Type
                implementsContract, List<
                    System.ServiceModel.Description.IServiceBehavior> restBehaves,
            object servicesImpl, string serialNumber)
        {
            // The service name is the serial number followed by the path, so serial ABC and
            // /v1/Main give ABC/v1/Main.
            var newName = serialNumber + name;
            return RESTHostHelpers.InitializeAndStartWebServiceHostWithNiceHelp(port, newName,
                servicesImpl, implementsContract, restBehaves, "LightComposer",
                new PreMadeObjectsForRestService());
        }

        public static bool CheckRestServicesStatus(List<WebServiceHost> restServices, ILogger logger)
        {
            var isRestServerStarted = true;
            // A null entry stands for a host that did not start; each null logs an error and makes
            // the result false, while an empty list gives true.
            restServices.ForEach(service =>
            {
                if (service != null)
                {
                    return;
                }

                isRestServerStarted = false;
                logger.Error(
                    "REST service initialization has failed. Try starting the application with admin rights for the first time."
                );
            });

            return isRestServerStarted;
        }

        public static List<WebServiceHost> InitializeV1RestServices(int port,
            List<System.ServiceModel.Description.IServiceBehavior> restBehaves,
            RemoteControl remoteControlLauncher, string serialNumber, DeviceViewModel deviceViewModel)
        {
            var opaExtensionV1RestServices = new OPAExtensionV1RestService(deviceViewModel);
            var opaExtensionV0RestServices = new OPAExtensionV0RestService(deviceViewModel);
            // The /v1 channel host and the /v0/Help host get an empty behavior list; the other
            // four use restBehaves.
            return new List<WebServiceHost>
            {
                remoteControlLauncher.CreateRestService(port, "/v1/Main",
                    typeof(ILightComposerV1MainServices), restBehaves,
                    opaExtensionV1RestServices, serialNumber),
                remoteControlLauncher.CreateRestService(port, "/v1",
                    typeof(ILightComposerChannelServices), new List<System.ServiceModel.Description.IServiceBehavior>(),
                    opaExtensionV1RestServices, serialNumber),
                remoteControlLauncher.CreateRestService(port, "/v0/Main",
                    typeof(ILightComposerMainExternalServices), restBehaves,
                    opaExtensionV0RestServices, serialNumber),
                remoteControlLauncher.CreateRestService(port, "/v0/Beam",
                    typeof(ILightComposerBeamSteeringExternalServices), restBehaves,
                    opaExtensionV0RestServices, serialNumber),
                remoteControlLauncher.CreateRestService(port, "/v0/PumpLaser",
                    typeof(ILightComposerPumpLaserExternalServices), restBehaves,
                    opaExtensionV0RestServices, serialNumber),
                remoteControlLauncher.CreateRestService(port, "/v0/Help",
                    typeof(ILightComposerAPIHelpPageHiddenInterface),
                    new List<System.ServiceModel.Description.IServiceBehavior>(), opaExtensionV0RestServices, serialNumber)
            };
        }
    }
}
