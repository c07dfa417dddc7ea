/*
 * Two setup helpers for one device. The first builds the REST hosts with an address filter and
 * records on the RemoteControl object whether they started. The second builds a DataUploader that
 * samples four of a channel's values into a log handler.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using Garlic;
using LightComposer.Device;
using LightComposer.Device.Helpers.ExternalProcesses;
using LightComposer.Logging;
using LightComposer.OutputControl;
using Serilog;
using SyviMex;
using Utils;
using OutputControlViewModel = LightComposer.OutputControl.OutputControlViewModel;

namespace LightComposer.GlobalHelpers
{
    public static class MiscHelpers
    {
        /// <summary>
        /// Starts the v1 and v0 REST hosts under /{serialNumber}/. Commands from other computers
        /// pass only while the main configuration allows remote control; reading is open.
        /// </summary>
        public static List<WebServiceHost> CreateWebServiceHosts(DeviceViewModel deviceViewModel, ILogger logger,
            RemoteControl remoteControl, int port, string serialNumber)
        {
            // The filter calls CheckAllowRemoteControl on the shared RemoteControl object, so its
            // answer can change while the hosts run. The list goes to InitializeV1RestServices
            // together with the port and serial number.
            var restBehaves = new List<IServiceBehavior>
            {
                new IPAddressFilterBehaviorAttribute(remoteControl.CheckAllowRemoteControl)
            };
            var restServices = RemoteControl.InitializeV1RestServices(port, restBehaves, remoteControl, serialNumber, deviceViewModel);
            // The start status is kept on remoteControl, not here. The hosts are returned whether
            // or not they started; only success is logged.
            remoteControl.IsRestServerStarted = RemoteControl.CheckRestServicesStatus(restServices, logger);
            if (remoteControl.IsRestServerStarted)
            {
                logger.Information("REST services started at port {port}", port);
            }

            return restServices;
        }

        /// <summary>
        /// Logs the channel's output once a second to the archive, in a device folder named after
        /// the serial number and the channel.
        /// </summary>
        public static DataUploader ConfigureLogger(OutputControlViewModel outputControl, Locator topas)
        {
            // A null, empty or whitespace logs root falls back to the application's logs folder.
            var root = outputControl.OutputConfiguration.MainConfiguration.SylosLogsRoot;
            if (string.IsNullOrWhiteSpace(root))
            {
                root = ApplicationFolders.LogsFolder;
            }

            // The serial number and channel name are joined with one space; for example "1234" and
            // "Signal" give "1234 Signal".
            var device = outputControl.OutputConfiguration.DeviceConfigurationInfo.SerialNumber + " " +
                         outputControl.ChannelSettings.GeneralSettings.ChannelName;
            // Each value is a delegate read at every upload, so it shows the state at that moment.
            // A missing attenuator or shutter is logged as NaN, and the shutter is logged as 1
            // when open and 0 when closed.
            var values = new Dictionary<string, Func<double>>
            {
                ["Wavelength"] = () => outputControl.ActualWavelength,
                ["GDD"] = () => outputControl.CurrentGDD,
                ["Attenuator transmission"] = () => outputControl.OPAAttenuator?.ActualTransmission ?? double.NaN,
                ["Output open"] = () => outputControl.EmissionShutter == null ? double.NaN : outputControl.EmissionShutter.IsOpen ? 1 : 0,
            };
            return new DataUploader(new SylosLogHandler(root, device), TimeSpan.FromSeconds(1), values);
        }
    }
}
