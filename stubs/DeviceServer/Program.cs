// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device. Command line: Topas4Server.exe [--port N] (other arguments are ignored). Its serial
// number is the name of its folder and its settings are read from <its folder>/Configuration/
// Settings. It serves each of Mint's REST services at MintServicesPaths.ServiceAddress on all
// addresses at port N (a free one when not given), answers discovery v2 (on the port in
// MINT_DISCOVERY_PORT when set) and stops on ExitApplication or when its standard input, a pipe,
// closes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
using Mint.OpticalSystem;
using Mint.Sensing;
using Mint.Services;
using UdpLocatorV2;
using Utils;

namespace DeviceServer
{
    public static class Program
    {
        public const string DiscoveryPortVariable = "MINT_DISCOVERY_PORT";

        public static int Main(string[] args)
        {
            var traceLog = new TraceLog();
            Trace.Listeners.Add(traceLog);
            Trace.AutoFlush = true;

            var portArgument = Array.IndexOf(args, "--port");
            var port = portArgument >= 0 && portArgument + 1 < args.Length ? int.Parse(args[portArgument + 1]) : RESTHostHelpers.FindFreeTcpPort();
            var folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var serialNumber = Path.GetFileName(folder);
            var discoveryPort = Environment.GetEnvironmentVariable(DiscoveryPortVariable);
            if (!string.IsNullOrWhiteSpace(discoveryPort))
                UdpServiceFinder.Port = int.Parse(discoveryPort);

            using (var device = new DeviceState(Path.Combine(folder, "Configuration"), serialNumber, port))
            {
                var services = new List<(string Segment, Type Contract, object Service)>
                {
                    (MintServicesPaths.GeneralInformation, typeof(IGeneralInformationService), new GeneralInformationService(device, traceLog)),
                    (MintServicesPaths.Authentication, typeof(IAuthenticationService), new AuthenticationService(device)),
                    (MintServicesPaths.FakeHardware, typeof(IFakeHardwareService), new FakeHardwareService(device)),
                    (MintServicesPaths.Laser, typeof(ILaserService), new LaserService(device)),
                    (MintServicesPaths.Motors, typeof(IMotorsService), new MotorsService(device)),
                    (MintServicesPaths.OpticalConfiguration, typeof(IConfigurationSystemService), new ConfigurationService<OpticalDevicesConfiguration>(device, d => d.Optical)),
                    (MintServicesPaths.SeparationConfiguration, typeof(ISeparationConfigurationService), new SeparationConfigurationService(device)),
                    (MintServicesPaths.SensingConfiguration, typeof(IConfigurationSystemService), new ConfigurationService<SensingConfiguration>(device, d => d.Sensing)),
                    (MintServicesPaths.WavelengthControl, typeof(IWavelengthControlService), new WavelengthControlService(device)),
                    (MintServicesPaths.ShutterInterlock, typeof(IShutterInterlockService), new ShutterInterlockService(device)),
                    (MintServicesPaths.Presets, typeof(IPresetsService), new PresetsService(device)),
                    (MintServicesPaths.SavedMotorPositions, typeof(ISavedMotorPositionsService), new SavedMotorPositionsService(device)),
                    (MintServicesPaths.SmoothWavelengthSetter, typeof(ISmoothWavelengthSetterService), new SmoothWavelengthSetterService(device)),
                    (MintServicesPaths.PowerMeters, typeof(IPowerMetersService), new PowerMetersService(device)),
                    (MintServicesPaths.PowerFeedbacks, typeof(IPowerFeedbacksService), new PowerFeedbacksService(device)),
                    (MintServicesPaths.AmbientSensors, typeof(IAmbientSensorsService), new AmbientSensorsService(device)),
                    (MintServicesPaths.ConfigurationSourceControl, typeof(IConfigurationSourceControlService), new ConfigurationSourceControlService(device)),
                };
                // Mono's WCF keeps a pool thread waiting for requests per host; the pool would
                // otherwise grow to that slowly, and the hosts it has not reached yet do not answer.
                ThreadPool.GetMinThreads(out var workers, out var completionPorts);
                ThreadPool.SetMinThreads(Math.Max(workers, 4 * services.Count), Math.Max(completionPorts, 4 * services.Count));
                var hosts = new List<WebServiceHost>();
                foreach (var service in services)
                {
                    // The host helper puts the path after http://0.0.0.0:port/ itself.
                    var path = new Uri(MintServicesPaths.ServiceAddress("0.0.0.0", port, serialNumber, service.Segment)).AbsolutePath.TrimStart('/');
                    hosts.Add(RESTHostHelpers.InitializeAndStartWebServiceHost(port, path, service.Service, service.Contract, new List<IServiceBehavior> { new TextJsonContentType() }));
                }

                using (new UdpServiceSender(caller => Describe(device)))
                {
                    Console.WriteLine("Topas4Server " + serialNumber + " listening on port " + port);
                    Console.Out.Flush();
                    if (IsStandardInputPipe())
                        new Thread(() => WaitForEndOfInput(device)) { IsBackground = true }.Start();
                    device.Stopped.WaitOne();
                }
                foreach (var host in hosts)
                    host.Close();
            }
            return 0;
        }

        private static Topas4LocatorPeerDescription Describe(DeviceState device)
        {
            lock (device.Sync)
            {
                return new Topas4LocatorPeerDescription
                {
                    SerialNumber = device.SerialNumber,
                    RestPort = device.Port,
                    MotorBoards = device.Hardware.MotorBoards.Select(d => new MotorBoardDescriptionForLocator { BoardIndex = d.Index }).ToList(),
                };
            }
        }

        private static void WaitForEndOfInput(DeviceState device)
        {
            Console.In.ReadToEnd();
            device.Stopped.Set();
        }

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);

        /// <summary>
        /// Only a pipe closes when its writer is done; standard input taken from /dev/null or a
        /// console would end the server at once or never. On Linux the link of descriptor 0 tells;
        /// elsewhere redirected input counts as a pipe.
        /// </summary>
        private static bool IsStandardInputPipe()
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
                return Console.IsInputRedirected;
            try
            {
                var buffer = new byte[256];
                var length = readlink("/proc/self/fd/0", buffer, (IntPtr)buffer.Length).ToInt64();
                return length > 0 && Encoding.UTF8.GetString(buffer, 0, (int)length).StartsWith("pipe:");
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return Console.IsInputRedirected;
            }
        }
    }
}
