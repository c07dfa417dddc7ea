using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Garlic;
using Mint.Services;
using UdpLocatorV2;
using Xunit;

[CollectionDefinition("Device servers")]
public class DeviceServersCollection : ICollectionFixture<SelfHostedServersFolder>
{
}

/// <summary>
/// A temporary self-hosted servers folder whose master copy is the stand-in server built beside
/// the tests; discovery runs on a free port, which the servers listen on at every address, and is
/// searched on the loopback broadcast, so every server on the port answers.
/// </summary>
public sealed class SelfHostedServersFolder : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "DeviceServerTests-" + Guid.NewGuid().ToString("N").Substring(0, 8));

    public SelfHostedServersFolder()
    {
        var master = Path.Combine(Folder, SelfHostedServer.MasterCopyFolderName);
        Directory.CreateDirectory(master);
        foreach (var file in Directory.EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory)
                     .Where(d => d.EndsWith(".dll") || Path.GetFileName(d).StartsWith("Topas4Server.exe")))
        {
            File.Copy(file, Path.Combine(master, Path.GetFileName(file)));
        }
        SelfHostedServer.SelfHostedServerFolder = Folder;

        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            UdpServiceFinder.Port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }
        Environment.SetEnvironmentVariable("MINT_DISCOVERY_PORT", UdpServiceFinder.Port.ToString());
        MintServicesClientHelpers.SearchAddresses = new List<IPAddress> { IPAddress.Parse("127.255.255.255") };
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(Folder, true);
        }
        catch (IOException)
        {
        }
    }
}

class UserAccessLevel : IAccessLevelProvider
{
    public int AccessLevel => 0;
}
