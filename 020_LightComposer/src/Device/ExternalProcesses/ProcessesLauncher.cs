/*
 * Starts a self-hosted server executable chosen by device serial number from a fixed install
 * folder, minimized and with an autostart argument.
 */
using Serilog;
using System.Diagnostics;
using System.IO;
using Utils;

namespace LightComposer.Device.ExternalProcesses;

public static class ProcessesLauncher
{

	public static void LaunchTopasServerExeFromSerialNumber(string serialNumber)
	{
		var exePath = Path.Combine(@"C:\Programs\WinTopas4\Resources\SelfHostedServer\", serialNumber, "Topas4Server.exe");
		// When the executable is missing, a trace line is written and the method returns without
		// starting anything or throwing.
		if (!File.Exists(exePath))
		{
			Trace.WriteLine("Could not find Topas server files at: " + exePath);
			return;
		}

		// The path is wrapped in quotes so that a folder name containing spaces stays one file
		// name.
		string processToStart = "\"" + exePath + "\"";
		var startupProcessInfo = new ProcessStartInfo
		{
			WindowStyle = ProcessWindowStyle.Minimized,
			FileName = processToStart,
			Arguments = "--autostart"
		};

		Process startupProcess = new Process
		{
			StartInfo = startupProcessInfo
		};
		startupProcess.Start();
	}

}
