/*
 * Starts the server executable for a serial number from the self-hosted servers folder, minimized
 * and with --autostart, or writes a trace message and returns when the file is missing.
 */
using System.Diagnostics;
using System.IO;

namespace LightComposer.Device.Helpers.ExternalProcesses
{
    public static class ProcessesLauncher
    {
        public static void LaunchTopasServerExeFromSerialNumber(string serialNumber)
        {
            var url = Path.Combine(Globals.SelfHostedServersFolder, serialNumber, "Topas4Server.exe");
            
            if (!File.Exists(url))
            {
                Trace.WriteLine("Could not find Topas server files at: " + url);
                return;
            }
            
            // The existence check uses the unquoted path; the quotes are added only for the
            // process start.
            url = "\"" + url + "\"";
            
            const string args = "--autostart";
            var topasServerProcess = new Process();
            var startInformation = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Minimized,
                FileName = url,
                Arguments = args 
            };
            topasServerProcess.StartInfo = startInformation;
            topasServerProcess.Start();
        }
    }
}
