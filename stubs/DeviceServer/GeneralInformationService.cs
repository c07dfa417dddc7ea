// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: its identity, failures and messages, lifecycle, hardware configuration and the
// motor-board pass-through. The pass-through answers from an in-memory register map per board,
// and CAN frames on the board the quadrant board is on (see QuadrantBoard).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Threading.Tasks;
using Mint.Configuration;
using Mint.Services;
using Newtonsoft.Json;

namespace DeviceServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class GeneralInformationService : IGeneralInformationService
    {
        // Motor-board reply codes (EthTopasBoardError).
        private const string BoardOk = "0";
        private const string BoardInvalidCommand = "6";
        private const string BoardParametersMissing = "7";

        private readonly DeviceState device;
        private readonly TraceLog traceLog;
        private readonly Dictionary<string, byte[]> preparedZips = new Dictionary<string, byte[]>();

        public GeneralInformationService(DeviceState device, TraceLog traceLog)
        {
            this.device = device;
            this.traceLog = traceLog;
        }

        private static string ServerName => Assembly.GetEntryAssembly().GetName().Name;

        private static string ServerVersion => Assembly.GetEntryAssembly().GetName().Version.ToString();

        private int Uptime => (int)(DateTime.Now - device.StartTime).TotalSeconds;

        public GeneralInformationData GetGeneralInformation()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    return new GeneralInformationData
                    {
                        SerialNumber = device.SerialNumber,
                        DeviceModel = device.General.DeviceModel,
                        Nickname = device.General.Nickname,
                        ServerName = ServerName,
                        ServerVersion = ServerVersion,
                        UpTimeInSeconds = Uptime,
                    };
                }
            });
        }

        public Stream GetFullServerConfigurationAsZip()
        {
            return Operation.Run(() => Reply(ZipConfiguration(), "application/zip"), () => new MemoryStream());
        }

        public string StartGetFullServerConfigurationAsZip()
        {
            return Operation.Run(() =>
            {
                var identifier = Guid.NewGuid().ToString();
                var zip = ZipConfiguration();
                lock (preparedZips)
                    preparedZips[identifier] = zip;
                return identifier;
            });
        }

        public bool IsReadyFullServerConfigurationAsZip(string preparationIdentifier)
        {
            return Operation.Run(() =>
            {
                lock (preparedZips)
                    return preparedZips.ContainsKey(preparationIdentifier);
            });
        }

        public Stream EndGetFullServerConfigurationAsZip(string preparationIdentifier)
        {
            return Operation.Run(() =>
            {
                byte[] zip;
                lock (preparedZips)
                {
                    if (!preparedZips.TryGetValue(preparationIdentifier, out zip))
                        throw new RefusedException("No zip is prepared under " + preparationIdentifier + ".");
                    preparedZips.Remove(preparationIdentifier);
                }
                return Reply(zip, "application/zip");
            }, () => new MemoryStream());
        }

        private byte[] ZipConfiguration()
        {
            lock (device.Sync)
            {
                var zip = new MemoryStream();
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                {
                    if (Directory.Exists(device.ConfigurationFolder))
                    {
                        foreach (var file in Directory.GetFiles(device.ConfigurationFolder, "*", SearchOption.AllDirectories))
                        {
                            var name = file.Substring(device.ConfigurationFolder.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
                            using (var entry = archive.CreateEntry(name).Open())
                            using (var content = File.OpenRead(file))
                                content.CopyTo(entry);
                        }
                    }
                }
                return zip.ToArray();
            }
        }

        /// <summary>
        /// "SET..." stores its last word under the rest of the command ("SET_SPEED 2 100" stores
        /// 100 under "SPEED 2") and "GET..." reads it back ("GET_SPEED 2" gives "0 100"). The
        /// reply is the board's error code, then a space and the value when there is one. "CAN..."
        /// sends a frame to the quadrant board when the command is for the board it is on.
        /// </summary>
        public PassTroughCommandReponse MotorBoardPassTrough(PassTroughCommand command)
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    if (device.QuadrantBoard?.BoardIndex == command.BoardIndex && QuadrantBoard.IsCanCommand(command.Command ?? ""))
                        return new PassTroughCommandReponse { Response = device.QuadrantBoard.Execute(command.Command) };
                    if (!device.Hardware.MotorBoards.Any(d => d.Index == command.BoardIndex) && device.QuadrantBoard?.BoardIndex != command.BoardIndex)
                        throw new RefusedException("The device has no motor board " + command.BoardIndex + ".");
                    if (!device.BoardRegisters.TryGetValue(command.BoardIndex, out var registers))
                        device.BoardRegisters[command.BoardIndex] = registers = new Dictionary<string, string>();
                    return new PassTroughCommandReponse { Response = Execute(registers, command.Command ?? "") };
                }
            });
        }

        private static string Execute(Dictionary<string, string> registers, string command)
        {
            var words = command.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (words.Count == 0)
                return BoardInvalidCommand;
            var verb = words[0].ToUpperInvariant();
            var register = verb.Length > 3 ? verb.Substring(3).Trim('_') : "";
            if (verb.StartsWith("SET"))
            {
                var key = string.Join(" ", new[] { register }.Concat(words.Skip(1).Take(words.Count - 2))).Trim().ToUpperInvariant();
                if (words.Count < 2 || key.Length == 0)
                    return BoardParametersMissing;
                registers[key] = words.Last();
                return BoardOk;
            }
            if (verb.StartsWith("GET"))
            {
                var key = string.Join(" ", new[] { register }.Concat(words.Skip(1))).Trim().ToUpperInvariant();
                return registers.TryGetValue(key, out var value) ? BoardOk + " " + value : BoardInvalidCommand;
            }
            return BoardInvalidCommand;
        }

        public string GetSerialNumber()
        {
            return Operation.Run(() => device.SerialNumber);
        }

        public string GetServerName()
        {
            return Operation.Run(() => ServerName);
        }

        public string GetServerVersion()
        {
            return Operation.Run(() => ServerVersion);
        }

        public int GetUptime()
        {
            return Operation.Run(() => Uptime);
        }

        public DefaultUserPreferencesData GetDefaultUserPreferences()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                    return new DefaultUserPreferencesData { MotorsPreferences = device.Motors.Select(d => new MotorUserPreferences { MotorIndex = d.Index }).ToList() };
            });
        }

        public List<GeneralFailure> GetFailures()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                    return device.Failures.ToList();
            });
        }

        public List<GeneralPurposeMessage> GetMessages()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                    return device.Messages.ToList();
            });
        }

        public Stream GetThisRunTracelog()
        {
            return Operation.Run(() => Reply(Encoding.UTF8.GetBytes(traceLog.Text), "text/plain"), () => new MemoryStream());
        }

        public void SetDeviceModel(string model)
        {
            Operation.Run(() =>
            {
                if (!OPADeviceModels.Models.Contains(model))
                    throw new RefusedException("Unknown device model " + model + "; known are " + string.Join(", ", OPADeviceModels.Models) + ".");
                lock (device.Sync)
                {
                    device.General.DeviceModel = model;
                    device.Save(ConfigurationFileNames.General, device.General);
                }
            });
        }

        public void SetNickname(string nickname)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                {
                    device.General.Nickname = nickname ?? "";
                    device.Save(ConfigurationFileNames.General, device.General);
                }
            });
        }

        public void FakeFailure(string message)
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                    device.AddFailure(message);
            });
        }

        /// <summary>
        /// The server stops once this reply has gone out.
        /// </summary>
        public void ExitApplication()
        {
            Operation.Run(() =>
            {
                Task.Delay(200).ContinueWith(_ => device.Stopped.Set());
            });
        }

        /// <summary>
        /// The simulated device starts again in this process: settings read again, state as at
        /// start; the port and serial number stay.
        /// </summary>
        public void RestartApplication()
        {
            Operation.Run(() =>
            {
                lock (device.Sync)
                    device.Load();
            });
        }

        public string SetHardwareConfiguration(Stream stream)
        {
            return Operation.Answer(() => SetHardware(JsonConvert.DeserializeObject<HardwareConfiguration>(new StreamReader(stream).ReadToEnd())), message => message);
        }

        public string SetHardwareConfiguration_v2(HardwareConfiguration configuration)
        {
            return Operation.Answer(() => SetHardware(configuration), message => message);
        }

        /// <summary>
        /// The sanity check's faults, or "" when there are none, and then the device restarts
        /// with the configuration.
        /// </summary>
        private string SetHardware(HardwareConfiguration configuration)
        {
            if (configuration == null)
                return "The upload holds no hardware configuration.";
            var faults = new MotorConfigurationChecker().CheckSanity(configuration);
            if (!string.IsNullOrWhiteSpace(faults))
                return faults;
            lock (device.Sync)
            {
                device.Save(ConfigurationFileNames.Motors, configuration);
                device.Load();
            }
            return "";
        }

        public Stream GetHardwareConfiguration()
        {
            return Operation.Run(() =>
            {
                lock (device.Sync)
                    return Reply(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(device.Hardware)), "application/json");
            }, () => new MemoryStream());
        }

        public static Stream Reply(byte[] content, string contentType)
        {
            WebOperationContext.Current.OutgoingResponse.ContentType = contentType;
            return new MemoryStream(content);
        }
    }
}
