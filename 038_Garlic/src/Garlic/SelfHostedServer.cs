using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Mint.Configuration;
using Mint.Hardware.Topas3;
using Mint.Laser;
using Mint.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Garlic
{
    /// <summary>
    /// Device servers run from this computer: each from its own folder
    /// SelfHostedServerFolder\{serial number}, holding a copy of the server program from the master
    /// copy folder and the configuration in Configuration\Settings. A folder whose name starts
    /// with "_" holds a server the user made invalid; it is kept but not launched. A folder that
    /// can't be renamed or deleted while its server holds it is marked, and the change is made by
    /// CleanupMarkedServers later.
    /// </summary>
    public class SelfHostedServer
    {
        public enum SelfHostOperation
        {
            MarkInvalidByUser,
            MarkRevalidatedByUser,
            MarkDeletedByUser
        }

        /// <summary>
        /// The demo configurations shipped as {name}_Configuration.zip in DemoConfigurationsFolder.
        /// </summary>
        public enum DemoConfigurationsAvailable
        {
            Invalid,
            Motors12NoCalibration,
            OrpheusF,
            TopasPrimeWithNirUVis,
            OrpheusHPAllOptions,
            Cronus3P
        }

        public class LaunchConfigurationFromZipOptions
        {
            /// <summary>
            /// Every caller gets access without an interlock authentication.
            /// </summary>
            public bool AccessControlAllowAll { get; set; }

            /// <summary>
            /// The server gets a demo serial number and simulates its motors and pump laser.
            /// </summary>
            public bool ConvertConfigurationToDemo { get; set; }

            /// <summary>
            /// A demo configuration gets its device's serial number back, or
            /// NewSerialNumberForDevice.
            /// </summary>
            public bool ConvertConfigurationToReal { get; set; }

            public string NewSerialNumberForDevice { get; set; }

            /// <summary>
            /// The address of each motor board when not empty.
            /// </summary>
            public string NewSerialNumberForBoard { get; set; }
        }

        /// <summary>
        /// Where the servers' folders are.
        /// </summary>
        public static string SelfHostedServerFolder { get; set; } = @"C:\Programs\WinTopas4\Resources\SelfHostedServer";

        public static string DemoConfigurationsFolder { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DemoConfigurations");

        /// <summary>
        /// The folder, beside the servers' folders, with the server program that new and updated
        /// servers get.
        /// </summary>
        public const string MasterCopyFolderName = "MasterCopy";

        public const string ConfigurationFolderName = "Configuration";

        /// <summary>
        /// Relative to a server's folder; a configuration zip holds the Configuration folder.
        /// </summary>
        public static readonly string SettingsFolderName = Path.Combine(ConfigurationFolderName, "Settings");

        public const string ServerExecutableName = "Topas4Server.exe";

        /// <summary>
        /// Written in the settings folder by a launch with AccessControlAllowAll.
        /// </summary>
        public const string AccessControlFileName = "AccessControl.json";

        /// <summary>
        /// A demo serial number is the device's with this and four digits after it.
        /// </summary>
        private const string DemoSerialNumberMarker = "-Demo-";

        /// <summary>
        /// Holds a marked server's pending operation.
        /// </summary>
        private const string MarkFileName = "SelfHostOperation.txt";

        private static readonly TimeSpan LaunchTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(5);

        private static readonly Random Random = new Random();

        /// <summary>
        /// The servers this program started, by serial number. A server stops when its standard
        /// input closes, so it runs as long as this program keeps the process.
        /// </summary>
        private static readonly Dictionary<string, Process> LaunchedServers = new Dictionary<string, Process>();

        #region Ready servers
        /// <summary>
        /// The serial numbers of the valid servers that no pending operation waits for.
        /// </summary>
        public static List<string> GetReadyServersSerialNumbers()
        {
            if (!Directory.Exists(SelfHostedServerFolder))
                return new List<string>();
            return Directory.EnumerateDirectories(SelfHostedServerFolder)
                .Where(d => !File.Exists(Path.Combine(d, MarkFileName)))
                .Select(d => Path.GetFileName(d))
                .Where(d => d != MasterCopyFolderName && !d.StartsWith("_"))
                .OrderBy(d => d)
                .ToList();
        }

        public static Task<Process> LaunchReadyServerAsyncNoUpdateChecks(string serialNumber)
        {
            return LaunchReadyServerAsync(serialNumber, false);
        }

        /// <summary>
        /// Starts the server and ends once it answers discovery. With tryUpdating, a server program
        /// that differs from the master copy is replaced by it first.
        /// </summary>
        public static async Task<Process> LaunchReadyServerAsync(string serialNumber, bool tryUpdating)
        {
            if (tryUpdating && CheckIfSelfHostExeNeedsUpdating(serialNumber))
                CopyMasterCopy(serialNumber);

            var folder = Path.Combine(SelfHostedServerFolder, serialNumber);
            var process = Process.Start(new ProcessStartInfo(Path.Combine(folder, ServerExecutableName))
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                CreateNoWindow = true
            });
            lock (LaunchedServers)
            {
                LaunchedServers[serialNumber] = process;
            }

            var clock = Stopwatch.StartNew();
            while (!await Task.Run(() => MintServicesClientHelpers.LocateDevices().Any(d => d.IsSameComputer && d.SerialNumber == serialNumber)))
            {
                if (process.HasExited)
                    throw new InvalidOperationException($"Self-hosted server {serialNumber} exited with code {process.ExitCode}.");
                if (clock.Elapsed > LaunchTimeout)
                    throw new TimeoutException($"Self-hosted server {serialNumber} did not answer within {LaunchTimeout.TotalSeconds} s.");
            }
            return process;
        }

        /// <summary>
        /// True when the master copy's server program differs from the server's, or the server has
        /// none.
        /// </summary>
        public static bool CheckIfSelfHostExeNeedsUpdating(string serialNumber)
        {
            var master = Path.Combine(SelfHostedServerFolder, MasterCopyFolderName, ServerExecutableName);
            var server = Path.Combine(SelfHostedServerFolder, serialNumber, ServerExecutableName);
            if (!File.Exists(master))
                return false;
            return !File.Exists(server) || !File.ReadAllBytes(master).SequenceEqual(File.ReadAllBytes(server));
        }

        /// <summary>
        /// Copies every file of the master copy into the server's folder, over the older ones.
        /// </summary>
        private static void CopyMasterCopy(string serialNumber)
        {
            var master = Path.Combine(SelfHostedServerFolder, MasterCopyFolderName);
            var server = Path.Combine(SelfHostedServerFolder, serialNumber);
            foreach (var file in Directory.EnumerateFiles(master, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(server, file.Substring(master.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
        #endregion

        #region Validity and deletion
        /// <summary>
        /// Makes a pending operation of each marked server that its folder now allows.
        /// </summary>
        public static void CleanupMarkedServers()
        {
            if (!Directory.Exists(SelfHostedServerFolder))
                return;
            foreach (var folder in Directory.EnumerateDirectories(SelfHostedServerFolder))
            {
                var mark = Path.Combine(folder, MarkFileName);
                if (!File.Exists(mark))
                    continue;
                var operation = (SelfHostOperation)Enum.Parse(typeof(SelfHostOperation), File.ReadAllText(mark).Trim());
                var name = Path.GetFileName(folder);
                try
                {
                    Apply(name.TrimStart('_'), name.StartsWith("_"), operation);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Trace.WriteLine($"self-hosted server {name} still can't be changed: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Makes the server invalid (MarkInvalidByUser) or valid again (MarkRevalidatedByUser),
        /// stopping it first if this program runs it. A folder that can't be renamed is marked
        /// and InvalidOperationException is thrown.
        /// </summary>
        public async Task ChangeValidationServerAsync(string serialNumber, bool isInvalidated, SelfHostOperation operation)
        {
            await StopAsync(serialNumber);
            ApplyOrMark(serialNumber, isInvalidated, operation);
        }

        /// <summary>
        /// Deletes the server's folder, stopping the server first if this program runs it. A
        /// folder that can't be deleted is marked and InvalidOperationException is thrown.
        /// </summary>
        public async Task DeleteServerAsync(string serialNumber, bool isInvalidated)
        {
            await StopAsync(serialNumber);
            ApplyOrMark(serialNumber, isInvalidated, SelfHostOperation.MarkDeletedByUser);
        }

        private static void ApplyOrMark(string serialNumber, bool isInvalidated, SelfHostOperation operation)
        {
            try
            {
                Apply(serialNumber, isInvalidated, operation);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                File.WriteAllText(Path.Combine(FolderOf(serialNumber, isInvalidated), MarkFileName), operation.ToString());
                throw new InvalidOperationException($"Self-hosted server {serialNumber} is marked for {operation}.", e);
            }
        }

        private static void Apply(string serialNumber, bool isInvalidated, SelfHostOperation operation)
        {
            var folder = FolderOf(serialNumber, isInvalidated);
            if (operation == SelfHostOperation.MarkDeletedByUser)
            {
                Directory.Delete(folder, true);
                return;
            }
            var target = FolderOf(serialNumber, operation == SelfHostOperation.MarkInvalidByUser);
            if (target != folder)
                Directory.Move(folder, target);
            File.Delete(Path.Combine(target, MarkFileName));
        }

        private static string FolderOf(string serialNumber, bool isInvalidated)
        {
            return Path.Combine(SelfHostedServerFolder, (isInvalidated ? "_" : "") + serialNumber);
        }

        /// <summary>
        /// Closes the standard input of the server this program started, and kills it if it has
        /// not ended in time.
        /// </summary>
        private static Task StopAsync(string serialNumber)
        {
            Process process;
            lock (LaunchedServers)
            {
                if (!LaunchedServers.TryGetValue(serialNumber, out process))
                    return Task.CompletedTask;
                LaunchedServers.Remove(serialNumber);
            }
            return Task.Run(() =>
            {
                if (process.HasExited)
                    return;
                process.StandardInput.Close();
                if (!process.WaitForExit((int)StopTimeout.TotalMilliseconds))
                {
                    process.Kill();
                    process.WaitForExit();
                }
            });
        }
        #endregion

        #region Zipped configurations
        /// <summary>
        /// Reads one settings file of a zipped configuration.
        /// </summary>
        public static T ParseSingleJsonFile<T>(string zipFile, string fileName)
        {
            using (var zip = ZipFile.OpenRead(zipFile))
            {
                var entry = zip.Entries.FirstOrDefault(d => d.FullName.Replace('\\', '/') == "Settings/" + fileName);
                if (entry == null)
                    throw new FileNotFoundException($"{zipFile} holds no Settings/{fileName}.", fileName);
                using (var reader = new StreamReader(entry.Open()))
                {
                    return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
                }
            }
        }

        public static string GetSerialNumberFromZippedConfiguration(string zipFile)
        {
            return ParseSingleJsonFile<GeneralConfiguration>(zipFile, ConfigurationFileNames.General).SerialNumber;
        }

        public static bool IsConfigurationZipDemo(string zipFile)
        {
            return GetSerialNumberFromZippedConfiguration(zipFile).Contains(DemoSerialNumberMarker);
        }

        /// <summary>
        /// Makes a new server of the zipped configuration, changed as the options say, and
        /// launches it. The task gives the server's process once it answers.
        /// </summary>
        public Task<Process> LaunchFromConfigurationZipWithOptions(string zipFile, LaunchConfigurationFromZipOptions options)
        {
            var serialNumber = GetSerialNumberFromZippedConfiguration(zipFile);
            if (options.ConvertConfigurationToDemo)
                serialNumber = DemoSerialNumber(serialNumber);
            else if (!string.IsNullOrWhiteSpace(options.NewSerialNumberForDevice))
                serialNumber = options.NewSerialNumberForDevice;
            else if (options.ConvertConfigurationToReal)
                serialNumber = RealSerialNumber(serialNumber);

            var folder = CreateServerFolder(serialNumber);
            ZipFile.ExtractToDirectory(zipFile, Path.Combine(folder, ConfigurationFolderName));
            var settings = Path.Combine(folder, SettingsFolderName);

            ChangeSettingsFile<GeneralConfiguration>(settings, ConfigurationFileNames.General, d => d.SerialNumber = serialNumber);
            if (options.ConvertConfigurationToDemo)
                SimulateHardware(settings);
            if (!string.IsNullOrWhiteSpace(options.NewSerialNumberForBoard))
                ChangeSettingsFile<HardwareConfiguration>(settings, ConfigurationFileNames.Motors, d => d.MotorBoards.ForEach(b => b.Address = options.NewSerialNumberForBoard));
            if (options.AccessControlAllowAll)
                File.WriteAllText(Path.Combine(settings, AccessControlFileName), JsonConvert.SerializeObject(new { AllowAll = true }, Formatting.Indented));

            CopyMasterCopy(serialNumber);
            return LaunchReadyServerAsync(serialNumber, false);
        }

        /// <summary>
        /// Launches a new demo server of one of the shipped demo configurations.
        /// </summary>
        public Task<Process> LaunchDemoServer(DemoConfigurationsAvailable demo)
        {
            var zipFile = Path.Combine(DemoConfigurationsFolder, demo + "_Configuration.zip");
            return LaunchFromConfigurationZipWithOptions(zipFile, new LaunchConfigurationFromZipOptions
            {
                AccessControlAllowAll = true,
                ConvertConfigurationToDemo = true
            });
        }

        /// <summary>
        /// Makes a new server of an old device's converted configuration and launches it; a demo
        /// simulates its motors and pump laser.
        /// </summary>
        public Task<Process> LaunchServerFromConversionResults(Topas3ToTopas4ConfigurationConverter.ConversionResult result, bool asDemo)
        {
            var folder = CreateServerFolder(result.SerialNumber);
            var settings = Path.Combine(folder, SettingsFolderName);
            Directory.CreateDirectory(settings);

            WriteSettingsFile(settings, ConfigurationFileNames.General, new GeneralConfiguration { SerialNumber = result.SerialNumber });
            WriteSettingsFile(settings, ConfigurationFileNames.Motors, result.HardwareConfiguration);
            WriteSettingsFile(settings, ConfigurationFileNames.Optical, StoredConfigurations(result.OpticalDevicesConfiguration.GUID, result.OpticalDevicesConfiguration));
            WriteSettingsFile(settings, ConfigurationFileNames.Separation, StoredConfigurations(result.SeparationDevicesConfiguration.GUID, result.SeparationDevicesConfiguration));
            if (asDemo)
            {
                WriteSettingsFile(settings, ConfigurationFileNames.LaserControl, new LaserControlConfiguration { Type = LaserControllerType.Fake });
                SimulateHardware(settings);
            }

            CopyMasterCopy(result.SerialNumber);
            return LaunchReadyServerAsync(result.SerialNumber, false);
        }

        private static string CreateServerFolder(string serialNumber)
        {
            var folder = Path.Combine(SelfHostedServerFolder, serialNumber);
            if (Directory.Exists(folder) || Directory.Exists(FolderOf(serialNumber, true)))
                throw new InvalidOperationException($"Self-hosted server {serialNumber} already exists.");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The form of a settings file that keeps several configurations: the one given, active.
        /// </summary>
        private static JObject StoredConfigurations(string guid, object configuration)
        {
            return new JObject
            {
                ["ActiveConfigurationGUID"] = guid,
                ["Configurations"] = new JArray(JToken.FromObject(configuration))
            };
        }

        /// <summary>
        /// Demo motors and a fake pump laser, so the server drives no hardware.
        /// </summary>
        private static void SimulateHardware(string settings)
        {
            ChangeSettingsFile<HardwareConfiguration>(settings, ConfigurationFileNames.Motors, d => d.Motors.ForEach(m => m.HardwareType = MotorsHardwareType.Demo));
            ChangeSettingsFile<LaserControlConfiguration>(settings, ConfigurationFileNames.LaserControl, d => d.Type = LaserControllerType.Fake);
        }

        /// <summary>
        /// A file the configuration does not have stays missing.
        /// </summary>
        private static void ChangeSettingsFile<T>(string settings, string fileName, Action<T> change)
        {
            var file = Path.Combine(settings, fileName);
            if (!File.Exists(file))
                return;
            var configuration = JsonConvert.DeserializeObject<T>(File.ReadAllText(file));
            change(configuration);
            WriteSettingsFile(settings, fileName, configuration);
        }

        private static void WriteSettingsFile(string settings, string fileName, object configuration)
        {
            File.WriteAllText(Path.Combine(settings, fileName), JsonConvert.SerializeObject(configuration, Formatting.Indented));
        }

        private static string RealSerialNumber(string serialNumber)
        {
            return serialNumber.Split(new[] { DemoSerialNumberMarker }, StringSplitOptions.None)[0];
        }

        private static string DemoSerialNumber(string serialNumber)
        {
            lock (Random)
            {
                return RealSerialNumber(serialNumber) + DemoSerialNumberMarker + Random.Next(0, 9999).ToString("0000");
            }
        }
        #endregion
    }
}
