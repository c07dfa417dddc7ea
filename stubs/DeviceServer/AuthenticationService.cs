// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: authentication by interlock. Starting it names who is to get access; each press of
// the interlock button (through the fake-hardware service) brings it closer, and after
// DeviceState.InterlockPressesToAuthenticate presses that caller has access (every caller has
// with the AccessControl settings file). Other services are served to every caller.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Mint.Services;

namespace DeviceServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class AuthenticationService : IAuthenticationService
    {
        private readonly DeviceState device;
        private readonly Dictionary<string, string> pcNames = new Dictionary<string, string>();

        public AuthenticationService(DeviceState device)
        {
            this.device = device;
        }

        public bool GetCallerHasAccess()
        {
            return Operation.Run(() =>
            {
                var caller = Caller();
                lock (device.Sync)
                    return HasAccess(caller);
            });
        }

        public List<AuthenticatedUser> GetUsersWithAccessRights()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                    return device.AuthenticatedUsers.ToList();
            });
        }

        public void StartAuthenticationByInterlockWithIP(string ip)
        {
            Operation.Run(() =>
            {
                if (!IPAddress.TryParse(ip ?? "", out _))
                    throw new RefusedException(ip + " is not an IP address.");
                Start(new AuthenticatedUser { IP = ip });
            });
        }

        public void StartAuthenticationByInterlockWithPCName(string PCName)
        {
            Operation.Run(() =>
            {
                if (string.IsNullOrWhiteSpace(PCName))
                    throw new RefusedException("No PC name given.");
                Start(new AuthenticatedUser { PCName = PCName });
            });
        }

        public void StartAuthenticationByInterlock()
        {
            Operation.Run(() => Start(Caller()));
        }

        private void Start(AuthenticatedUser user)
        {
            lock (device.Sync)
            {
                device.AuthenticationTarget = user;
                device.InterlockPresses = 0;
            }
        }

        public AutheticationStatus GetAuthenticationStatus()
        {
            return Operation.Run(() =>
            {
                var caller = Caller();
                lock (device.Sync)
                {
                    return new AutheticationStatus
                    {
                        IsAuthenticationInProgress = device.AuthenticationTarget != null,
                        AuthenticationProgressPercent = Math.Min(100, 100.0 * device.InterlockPresses / DeviceState.InterlockPressesToAuthenticate),
                        CallerHasAccess = HasAccess(caller),
                    };
                }
            });
        }

        private bool HasAccess(AuthenticatedUser caller)
        {
            return device.AllowAllCallers || device.AuthenticatedUsers.Any(d => (d.PCName != null && string.Equals(d.PCName, caller.PCName, StringComparison.OrdinalIgnoreCase))
                                                      || (d.IP != null && d.IP == caller.IP));
        }

        /// <summary>
        /// The caller's PC name and IP address. Mono's WCF does not give the caller's address,
        /// so there every caller counts as one with neither (both empty).
        /// </summary>
        private AuthenticatedUser Caller()
        {
            var endpoint = OperationContext.Current?.IncomingMessageProperties.Values.OfType<RemoteEndpointMessageProperty>().FirstOrDefault();
            var ip = endpoint?.Address ?? "";
            return new AuthenticatedUser { IP = ip, PCName = PcName(ip) };
        }

        private string PcName(string ip)
        {
            lock (pcNames)
            {
                if (!pcNames.TryGetValue(ip, out var name))
                {
                    try
                    {
                        name = ip.Length == 0 ? "" : Dns.GetHostEntry(ip).HostName;
                    }
                    catch (SocketException)
                    {
                        name = "";
                    }
                    pcNames[ip] = name;
                }
                return name.Length == 0 ? null : name;
            }
        }
    }
}
