/*
 * Windows helpers for exposing WCF REST services. They open a WebServiceHost on a port with JSON
 * formatting, CORS and an optional generated help page. When opening is denied for lack of a URL
 * reservation, they run netsh elevated to reserve the URL and allow the program through the
 * firewall, then retry once. Firewall checks read the Windows Firewall policy over COM and look
 * for an enabled allow rule with an exact name; port rules get names built from the port number,
 * so a check and a later addition for the same port agree. Smaller helpers pick a free port, list
 * listening ports and test administrator group membership.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading.Tasks;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.AccountManagement;
using WCFRestHelpPageGenerator.EndpointBehavior;
using WCFRestHelpGenerator.Generator;
using HelpGenerator = WCFRestHelpGenerator.Generator.HelpGenerator;
using System.IO;
using WCFRestHelpPageGenerator;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.ServiceModel;

namespace Utils
{
    public static class RESTHostHelpers
    {
        public static void netshURLAndFirewall(int port)
        {
            RunNetshAsAdmin(GetNetshURLAndFirewallCommands(port));
        }

        public static string[] GetNetshURLAndFirewallCommands(int port)
        {
            // S-1-1-0 is the well-known Everyone SID; translating it yields the account name in
            // the system's language, which netsh needs.
            var everyoneFriendlyName = new SecurityIdentifier("S-1-1-0").Translate(typeof(NTAccount)).ToString();
            var filename = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            string commandLineToAddAppliationToTrustedApps = "http add urlacl url=http://+:" + port.ToString() + "/ user=\\" + everyoneFriendlyName;
            // The rule is named after the executable without extension, e.g. Server for
            // C:\app\Server.exe, so a check by full path, as in CheckIfThisApplicationHasRights,
            // does not find it.
            string commandLineToAddFirefallRules = "advfirewall firewall add rule name=\"" + Path.GetFileNameWithoutExtension(filename) + "\" dir=in action=allow program=\"" + filename + "\" enable=yes";
            return new[] { commandLineToAddAppliationToTrustedApps, commandLineToAddFirefallRules };
        }

        /// <summary>
        /// Port 0 makes the OS choose a free port; the listener is stopped before returning, so
        /// another process can take the port before the caller binds it.
        /// </summary>
        public static int FindFreeTcpPort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static bool HasThisUserAdminRights()
        {
            return HasUserAdminRights(Environment.UserName);
        }

        /// <summary>
        /// Chooses where to look the user up: GetComputerDomain throws when the machine is not
        /// joined to a domain, and a domain context throws when no controller answers; both cases
        /// fall back to the local machine. Any other exception, including one from the lookup
        /// itself, yields false.
        /// </summary>
        public static bool HasUserAdminRights(string username)
        {
            try
            {
                PrincipalContext principalContext;
                try
                {
                    Domain.GetComputerDomain();

                    try
                    {
                        principalContext = new PrincipalContext(ContextType.Domain);
                    }
                    catch (PrincipalServerDownException)
                    {
                        principalContext = new PrincipalContext(ContextType.Machine);
                    }
                }
                catch (ActiveDirectoryObjectNotFoundException)
                {
                    principalContext = new PrincipalContext(ContextType.Machine);
                }

                var principal = UserPrincipal.FindByIdentity(principalContext, username);

                if (principal != null)
                {
                    // Membership in any group whose SID is one of four administrator kinds counts;
                    // this says nothing about whether the current process runs elevated.
                    return principal.GetAuthorizationGroups().Any(p =>
                        p.Sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) ||
                        p.Sid.IsWellKnown(WellKnownSidType.AccountDomainAdminsSid) ||
                        p.Sid.IsWellKnown(WellKnownSidType.AccountAdministratorSid) ||
                        p.Sid.IsWellKnown(WellKnownSidType.AccountEnterpriseAdminsSid));
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// One entry per listener, so a port open on both IPv4 and IPv6 appears twice.
        /// </summary>
        public static List<int> GetUsedTCPPorts()
        {
            return IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpListeners().Select(p => p.Port).ToList();
        }

        /// <summary>
        /// The runas verb asks for elevation through UAC; if the user declines, Start throws
        /// Win32Exception, which host startup below catches. A single string argument binds to this
        /// overload, not the params one.
        /// </summary>
        public static void RunNetshAsAdmin(string commandLineParameter)
        {
            var process = new Process
            {
                StartInfo =
                {
                    FileName = "netsh", Verb = "runas", Arguments = commandLineParameter
                }
            };
            process.Start();
            process.WaitForExit();
        }

        /// <summary>
        /// All commands run in one elevated cmd.exe so the user sees one prompt. For two commands
        /// the arguments read "/c netsh A &amp; netsh B"; with &amp; each command runs even if the
        /// previous one failed.
        /// </summary>
        public static void RunNetshAsAdmin(params string[] commands)
        {
            var process = new Process
            {
                StartInfo =
                {
                    FileName = "cmd.exe", Verb = "runas"
                }
            };
            var arguments = "/c " + String.Join(" & ", commands.Select(d => "netsh " + d));
            process.StartInfo.Arguments = arguments;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = true;
            process.Start();
            process.WaitForExit();
        }

        public static void AllowApplicationThroughFirewall(string applicationPath)
        {
            // Rule name and program are both the full path, matching the name this method adds
            // below.
            if (CehckIfFirewallRuleExists(applicationPath))
                return;


            Trace.WriteLine("netsh rule " + applicationPath + " does not exists or isn't active. Launching netsh.");

            RunNetshAsAdmin("advfirewall firewall add rule name=\"" + applicationPath + "\" dir=in action=allow program=\"" + applicationPath + "\"");
        }

        public static void AllowThisAPplicationThroughFirewall()
        {
            AllowApplicationThroughFirewall(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
        }

        /// <summary>
        /// Names that checks and additions must share: port 8080 gives "Allow port 8080" for TCP
        /// and "Allow port UDP8080" for UDP, without a space.
        /// </summary>
        private static string PortToTCPFireWallRuleName(int port)
        {
            return "Allow port " + port;
        }
        private static string PortToUDPFireWallRuleName(int port)
        {
             return "Allow port UDP" + port;
        }

        public static bool CheckIfUDPPortRightsHasDirectionIn(int port)
        {
            return CehckIfFirewallRuleExists(PortToUDPFireWallRuleName(port));
        }
        public static bool CheckIfTCPPortRightsHasDirectionIn(int port)
        {
            return CehckIfFirewallRuleExists(PortToTCPFireWallRuleName(port));
        }
        public static bool CheckIfApplicationHasRights(string applicationPath)
        {
            return CehckIfFirewallRuleExists(applicationPath);
        }

        public static bool CheckIfThisApplicationHasRights()
        {
            return CheckIfApplicationHasRights(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
        }

        /// <summary>
        /// Creates the policy object and walks every rule on each call; a match needs an exact,
        /// case-sensitive name, the Allow action and the enabled flag, while direction, protocol
        /// and profile are not compared.
        /// </summary>
        private static bool CehckIfFirewallRuleExists(string ruleName)
        {
            Type netFwPolicy2 = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            NetFwTypeLib.INetFwPolicy2 fwPolicy2 = (NetFwTypeLib.INetFwPolicy2) Activator.CreateInstance(netFwPolicy2);

            var globalCurrentProfileType = fwPolicy2.CurrentProfileTypes;


            List<NetFwTypeLib.INetFwRule> currentProfileRules = new List<NetFwTypeLib.INetFwRule>();
            foreach (NetFwTypeLib.INetFwRule rule in fwPolicy2.Rules)
            {
                currentProfileRules.Add(rule);
            }

            return currentProfileRules
                .Where(x => x.Name == ruleName &&
                            x.Action == NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW &&
                            x.Enabled).Any();
                
        }

        public static void AllowTCPPortTroughFirewallDirectionIn(int port)
        {
            // Zero and negative ports are rejected; no upper bound is checked.
            if (port <= 0)
                throw new ArgumentException("Port number must be >=0");

            var formattedRuleName = PortToTCPFireWallRuleName(port);

            if (CehckIfFirewallRuleExists(formattedRuleName))
                return;


            Trace.WriteLine("netsh rule " + formattedRuleName + " does not exists or isn't active. Launching netsh.");
            RunNetshAsAdmin("advfirewall firewall add rule name=\"" + formattedRuleName + "\" dir=in action=allow protocol=TCP localport=" + port);
        }

        /// <summary>
        /// When every rule already exists the array is empty and no process or prompt is started.
        /// </summary>
        public static void AllowTCPPortsThroughFirewallDirectionIn(params int[] ports)
        {
           string[] netShCommandsNeeded = GetNetshCommandsOfPortsThatNeedToBeAllowed(ports);
           if (netShCommandsNeeded.Length > 0)
              RunNetshAsAdmin(netShCommandsNeeded);

        }

        /// <summary>
        /// Only builds commands, so a bad port throws before anything runs. Rules are looked up one
        /// port at a time; a port listed twice yields two identical commands, since neither
        /// addition has happened yet.
        /// </summary>
        public static string[] GetNetshCommandsOfPortsThatNeedToBeAllowed(params int[] ports)
        {

            List<string> netShCommands = new List<string>();

            foreach (int port in ports)
            {
                if (port <= 0)
                    throw new ArgumentException("Port number must be >=0");

                var formattedRuleName = PortToTCPFireWallRuleName(port);

                bool ruleExists = CehckIfFirewallRuleExists(formattedRuleName);
                if (!ruleExists)
                    netShCommands.Add("advfirewall firewall add rule name=\"" + formattedRuleName + "\" dir=in action=allow protocol=TCP localport=" + port);
            }

            return netShCommands.ToArray();
        }

            public static void AllowUDPPortTroughFirewallDirectionIn(int port)
        {
            if (port <= 0)
                throw new ArgumentException("Port number must be >=0");

            var formattedRuleName = PortToUDPFireWallRuleName(port);

            if (CehckIfFirewallRuleExists(formattedRuleName))
                return;


            Trace.WriteLine("netsh rule " + formattedRuleName + " does not exists or isn't active. Launching netsh.");
            RunNetshAsAdmin("advfirewall firewall add rule name=\"" + formattedRuleName + "\" dir=in action=allow protocol=UDP localport=" + port);
        }

        static private WebServiceHost InitializeAndStartWebServiceHost(int port, string endPointName, object contractImplementer,
            Type implementedContractType,
            List<IServiceBehavior> behaviors, bool retryOnFailure, string niceHelpHTML)
        {
            var endpoint = new Uri(string.Format("http://{0}:{1}/{2}", "0.0.0.0", port, endPointName));

            // Passing an instance makes it a singleton, so the implementer's class must be marked
            // with InstanceContextMode.Single, as Dummy below is.
            var host = new WebServiceHost(contractImplementer, endpoint);

            // Both size limits are 5 MiB (5,242,880 bytes), and streamed transfer passes bodies
            // through without buffering them whole; the empty address puts the endpoint at the
            // base URI.
            host.AddServiceEndpoint(implementedContractType,
                new WebHttpBinding { UseDefaultWebProxy = false, BypassProxyOnLocal = true, MaxBufferSize = 1024 * 1024 * 5, MaxReceivedMessageSize = 1024 * 1024 * 5 , TransferMode=TransferMode.Streamed}, "");

            // Index 0 is the endpoint just added. Automatic format selection lets the reply follow
            // the request's Accept header or content type, with JSON as the default.
            host.Description.Endpoints[0].Behaviors.Add(new WebHttpBehavior
            {
                HelpEnabled = true,
                DefaultBodyStyle = WebMessageBodyStyle.Bare,
                DefaultOutgoingRequestFormat = WebMessageFormat.Json,
                DefaultOutgoingResponseFormat = WebMessageFormat.Json,
                AutomaticFormatSelectionEnabled = true
            });

            host.Description.Endpoints[0].Behaviors.Add(new CorsSupportBehavior());
            
            if (!string.IsNullOrWhiteSpace(niceHelpHTML))
            {
                var helpBehavoir = new HelpPageEndpointBehavior(niceHelpHTML);
                host.Description.Endpoints[0].Behaviors.Add(helpBehavoir);
            }

            // All behaviors go into the description before Open, which is when WCF applies them.
            if (behaviors != null)
            {
                foreach (var behavior in behaviors)
                {
                    host.Description.Behaviors.Add(behavior);
                }
            }

            try
            {
                host.Open();
            }
            catch (AddressAccessDeniedException)
            {
                // Open is denied when the process has no URL reservation for the prefix. The retry
                // reserves it and opens the firewall through netsh, then builds a new host with
                // retries off, so at most one retry happens and a second denial returns null.
                // Other exceptions from Open propagate.
                if (retryOnFailure)
                {

                    Trace.WriteLine("launching netsh.");
                    try
                    {
                        netshURLAndFirewall(port);
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                        // A declined elevation prompt surfaces as Win32Exception and ends startup
                        // with null.
                        Trace.WriteLine("starting WebServiceHost " + endPointName + " failed due insufficient rights.");
                        return null;
                    }
                    host =
                        InitializeAndStartWebServiceHost(port, endPointName, contractImplementer, implementedContractType,
                            behaviors, false, niceHelpHTML);
                }else
                {
                    Trace.WriteLine("starting WebServiceHost " + endPointName + " failed due insufficient rights.");
                    return null;
                }
            }

            return host;
        }

        [Obsolete]
        public static Task<WebServiceHost> InitializeAndStartWebServiceHostWithNiceHelpAsync(int port, string endPointName, object contractImplementer,
            Type implementedContractType,
            List<IServiceBehavior> behaviors, string ignorableUrlStart, bool includeHelp)
        {
            // Opens a host without help first, so the service answers while the help page is
            // generated in the background; that task then aborts this host and opens a new one on
            // the same address.
            var hostWihoutHelp = InitializeAndStartWebServiceHost(port, endPointName, contractImplementer, implementedContractType, behaviors, true, null);
            
           
            string endpoint = string.Format("http://{0}:{1}/{2}", "0.0.0.0", port, endPointName);

            string urlToIgnore = string.Format("http://{0}:{1}", "0.0.0.0", port);;
            string urlAfterIgnore = endPointName;
            int ignorable = endpoint.IndexOf(ignorableUrlStart);
            if (ignorable > -1)
            {
                urlToIgnore = endpoint.Substring(0, ignorable + ignorableUrlStart.Length );
                urlAfterIgnore = endpoint.Substring(urlToIgnore.Length);
            }

            return Task.Run(() =>
            {
                string help = "";
                try
                {
                    help = HelpPageEndpointBehavior.CreateFromDefaultHelpPage(urlToIgnore, urlAfterIgnore, WCFRestHelpPageGenerator.Options.DefaultCSS_0);
                }
                catch (Exception e)
                {
                    exceptionLogger.logException(e);
                    // On failure the task result is null while the host without help stays open.
                    return null;
                }

                // The first host must release the address before the second one opens it; help is
                // generated even when includeHelp is false, and the host is replaced either way.
                hostWihoutHelp?.Abort();

                return InitializeAndStartWebServiceHost(port, endPointName, contractImplementer, implementedContractType, behaviors,
                    true, includeHelp? help : null);
            });
        }



        public static WebServiceHost InitializeAndStartWebServiceHostWithNiceHelp(int port, string endPointName, object contractImplementer,
            Type implementedContractType,
            List<IServiceBehavior> behaviors, string serviceName, IPreMadeObjectFinder premadeFinderForHelp)
        {
            string endpoint = string.Format("http://{0}:{1}/{2}", "0.0.0.0", port, endPointName);
            String help = "";
            try
            {
                // A null finder falls back to a new PremadeObjectFinder.
                var premadeFinderThatIsForHelp =premadeFinderForHelp != null ? premadeFinderForHelp : new PremadeObjectFinder() ;
                help = new HelpGenerator(new DotNetJSONSerializer(), premadeFinderThatIsForHelp, new HtmlBuilder()).Run(implementedContractType, new HelpGeneratorOptions() { ServiceName = serviceName, ServiceFullUrl = endpoint });
            }
            catch (Exception e)
            {
                // A failed generation leaves help empty, which the host treats as no help page.
                exceptionLogger.logException(e);
            }

            return InitializeAndStartWebServiceHost(port, endPointName, contractImplementer, implementedContractType, behaviors,
                    true, help);
        }

        /// <summary>
        /// Starts without a help page, with one retry through netsh on denied access.
        /// </summary>
        public static WebServiceHost InitializeAndStartWebServiceHost(int port, string endPointName, Object singletonService,
            Type implementedContractType,
            List<IServiceBehavior> behaviors = null)
        {
            return InitializeAndStartWebServiceHost(port, endPointName, singletonService, implementedContractType, behaviors, true, null);
        }

        public static bool CheckIfPermissionsAreMissing(int port, string endPointName)
        {
            // Probes by opening a throwaway host on the same address with retries off: null means
            // the URL reservation is missing. If it opened, it is closed within 100 ms and the
            // answer becomes whether the TCP rule for the port is absent. Failures other than
            // denied access propagate from Open.
            var host = InitializeAndStartWebServiceHost(port, endPointName, new Dummy(), typeof(IDummy), new List<IServiceBehavior>(), false, "");
            host?.Close(TimeSpan.FromMilliseconds(100));
            if (host == null)
                return true;
            
            return !CehckIfFirewallRuleExists(PortToTCPFireWallRuleName(port));
        }

        /// <summary>
        /// Minimal contract for the probe host.
        /// </summary>
        [ServiceContract]
        public interface IDummy
        {
            [OperationContract]
            [WebGet(UriTemplate = "/Dummy")]
            bool GetDummy();
        }

        [ServiceBehavior(IncludeExceptionDetailInFaults = true, InstanceContextMode = InstanceContextMode.Single)]
        internal class Dummy : IDummy
        {
            public bool GetDummy()
            {
                return true;
            }
        }
    }
}
