// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: the whole state of the simulated device. It is read from the Settings folder at
// start (and on restart), kept in memory and advanced on a timer; every service locks Sync while
// it reads or changes it. The history of the Settings files lasts as long as the process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Mint.Abstractions;
using Mint.Configuration;
using Mint.Laser;
using Mint.OpticalSystem;
using Mint.Sensing;
using Mint.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeviceServer
{
    public class DeviceState : IDisposable
    {
        public const int TickMilliseconds = 20;
        public const int InterlockPressesToAuthenticate = 3;
        public const string MainShutterName = "Main shutter";
        public const string InterlockCloseId = "Interlock";
        public const string ForbiddenRangeCloseId = "ForbiddenRange";
        private const int KeptFailuresAndMessages = 100;

        /// <summary>
        /// A settings file {"AllowAll": true} gives every caller access without authentication
        /// (Garlic writes it for demo servers).
        /// </summary>
        public const string AccessControlFileName = "AccessControl.json";

        private readonly Timer timer;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private TimeSpan lastTick;

        public object Sync { get; } = new object();

        public string SerialNumber { get; }
        public int Port { get; }
        public string ConfigurationFolder { get; }
        public string SettingsFolder => Path.Combine(ConfigurationFolder, "Settings");
        public string ImagesFolder => Path.Combine(ConfigurationFolder, "Images");
        public DateTime StartTime { get; private set; }

        public GeneralConfiguration General { get; private set; }
        public HardwareConfiguration Hardware { get; private set; }
        public ShutterControlConfiguration ShutterControl { get; private set; }
        public ConfigurationStore<OpticalDevicesConfiguration> Optical { get; private set; }
        public ConfigurationStore<SeparationDevicesConfiguration> Separation { get; private set; }
        public ConfigurationStore<SensingConfiguration> Sensing { get; private set; }

        public List<SimulatedMotor> Motors { get; private set; }
        public SimulatedLaser Laser { get; private set; }

        /// <summary>
        /// Index 0 is the main shutter; the configuration's shutters, with a main shutter added
        /// when it names none.
        /// </summary>
        public List<IndexedShutterState> Shutters { get; private set; }
        public bool CloseLaserOutputBeforeChangingShutter { get; set; }
        public bool IsInterlockOpen { get; private set; }

        public OutputData Output { get; set; }
        public List<PresetData> Presets { get; private set; }
        public List<SavedMotorPosition> SavedPositions { get; private set; }
        public MoveMotorFilterInfo MoveFilter { get; set; }
        public List<PowerFeedbackData> PowerFeedbacks { get; private set; }
        public HashSet<int> FeedbacksMeasuringPid { get; private set; }
        public Dictionary<int, MeasuredOutputValue> LastValidReadings { get; private set; }
        public WavelengthScan Scan { get; set; }

        /// <summary>
        /// Who the authentication in progress is for; null when none is in progress.
        /// </summary>
        public AuthenticatedUser AuthenticationTarget { get; set; }
        public int InterlockPresses { get; set; }
        public List<AuthenticatedUser> AuthenticatedUsers { get; private set; }
        public bool AllowAllCallers { get; private set; }

        /// <summary>
        /// The register values written through the motor-board pass-through, by board index.
        /// </summary>
        public Dictionary<int, Dictionary<string, string>> BoardRegisters { get; private set; }

        /// <summary>
        /// The quadrant board on the CAN bus of one motor board, when the QuadrantBoard settings
        /// file names one; null otherwise.
        /// </summary>
        public QuadrantBoard QuadrantBoard { get; private set; }

        public List<GeneralFailure> Failures { get; private set; }
        public List<GeneralPurposeMessage> Messages { get; private set; }

        public ConfigurationHistory History { get; }

        public ManualResetEvent Stopped { get; } = new ManualResetEvent(false);

        public DeviceState(string configurationFolder, string serialNumber, int port)
        {
            ConfigurationFolder = configurationFolder;
            SerialNumber = serialNumber;
            Port = port;
            History = new ConfigurationHistory(ConfigurationFolder, SettingsFolder);
            Load();
            History.Record("Server started");
            lastTick = clock.Elapsed;
            timer = new Timer(_ => Tick(), null, TickMilliseconds, TickMilliseconds);
        }

        /// <summary>
        /// Everything as a fresh start gives it: the settings read again, motors at 0, the laser
        /// in standby, nothing saved in memory. A settings file that does not read is reported as
        /// a failure and taken as empty.
        /// </summary>
        public void Load()
        {
            StartTime = DateTime.Now;
            Failures = new List<GeneralFailure>();
            Messages = new List<GeneralPurposeMessage>();
            General = Read(ConfigurationFileNames.General, () => new GeneralConfiguration());
            Hardware = Read(ConfigurationFileNames.Motors, () => new HardwareConfiguration());
            ShutterControl = Read(ConfigurationFileNames.Shutter, () => new ShutterControlConfiguration());
            Laser = new SimulatedLaser(Read(ConfigurationFileNames.LaserControl, () => new LaserControlConfiguration()));
            Optical = ReadStore<OpticalDevicesConfiguration>(ConfigurationFileNames.Optical);
            Separation = ReadStore<SeparationDevicesConfiguration>(ConfigurationFileNames.Separation);
            Sensing = ReadStore<SensingConfiguration>(ConfigurationFileNames.SensingConfig);

            Motors = Hardware.Motors.Select(d => new SimulatedMotor(d)).ToList();
            Shutters = ShutterConfigurations().Select(d => new IndexedShutterState { Index = d.Index, Name = d.Name, IsHidden = d.IsHidden }).ToList();
            CloseLaserOutputBeforeChangingShutter = false;
            IsInterlockOpen = false;
            Output = OutputData.Undefined;
            Presets = new List<PresetData>();
            SavedPositions = new List<SavedMotorPosition>();
            MoveFilter = new MoveMotorFilterInfo { MoveMotorOrNotFilters = Motors.Select(d => new MoveMotorOrNotFilter(d.Index, d.Configuration.Title) { Move = true }).ToList() };
            PowerFeedbacks = new List<PowerFeedbackData>();
            FeedbacksMeasuringPid = new HashSet<int>();
            LastValidReadings = new Dictionary<int, MeasuredOutputValue>();
            UpdatePowerFeedbacks();
            Scan = null;
            AuthenticationTarget = null;
            InterlockPresses = 0;
            AuthenticatedUsers = new List<AuthenticatedUser>();
            AllowAllCallers = (bool?)Read(AccessControlFileName, () => new JObject())["AllowAll"] ?? false;
            BoardRegisters = new Dictionary<int, Dictionary<string, string>>();
            var quadrantBoard = Read<QuadrantBoardSettings>(QuadrantBoardSettings.FileName, () => null);
            QuadrantBoard = quadrantBoard == null ? null : new QuadrantBoard(quadrantBoard, this);
            UpdateShutters();
        }

        private T Read<T>(string fileName, Func<T> empty) where T : class
        {
            var path = Path.Combine(SettingsFolder, fileName);
            try
            {
                return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? empty() : empty();
            }
            catch (Exception e)
            {
                AddFailure("Settings file " + fileName + " could not be read: " + e.Message);
                return empty();
            }
        }

        private ConfigurationStore<T> ReadStore<T>(string fileName) where T : class, IConfigurationManagerClient<T>
        {
            var path = Path.Combine(SettingsFolder, fileName);
            ConfigurationStore<T> store;
            try
            {
                store = ConfigurationStore<T>.Read(path);
            }
            catch (Exception e)
            {
                AddFailure("Settings file " + fileName + " could not be read: " + e.Message);
                store = new ConfigurationStore<T>(path);
            }
            store.Saved += (sender, e) => History.Record(fileName + " saved");
            return store;
        }

        public void Save(string fileName, object settings)
        {
            Directory.CreateDirectory(SettingsFolder);
            File.WriteAllText(Path.Combine(SettingsFolder, fileName), JsonConvert.SerializeObject(settings, Formatting.Indented));
            History.Record(fileName + " saved");
        }

        private void Tick()
        {
            lock (Sync)
            {
                var now = clock.Elapsed;
                var seconds = (now - lastTick).TotalSeconds;
                lastTick = now;
                foreach (var motor in Motors)
                {
                    if (motor.Advance(seconds))
                        AddMessage(motor.Name + " is homed.");
                }
                Laser.Advance(DateTime.Now);
                Scan?.Advance(this, seconds);
                UpdateShutters();
            }
        }

        public SimulatedMotor FindMotor(int index)
        {
            var motor = Motors.FirstOrDefault(d => d.Index == index);
            if (motor == null)
                throw new RefusedException("The device has no motor " + index + ".");
            return motor;
        }

        public void SaveHardware()
        {
            Save(ConfigurationFileNames.Motors, Hardware);
        }

        public Dictionary<int, List<NamedMotorPosition>> NamedPositions()
        {
            return Motors.ToDictionary(d => d.Index, d => d.Configuration.NamedPositions.ToList());
        }

        /// <summary>
        /// Mint's own calculation on the active optical and separation configurations; each
        /// position it gives is checked against its motor.
        /// </summary>
        public WavelengthCalculationResult Calculate(WavelengthDataSingleInteraction wavelength, bool background, bool ignoreSeparation = false)
        {
            var optical = Optical.Active;
            if (optical == null)
                return new WavelengthCalculationResult("No optical configuration is active.", false) { Interaction = wavelength.Interaction, Output = wavelength.Wavelength };
            var separation = ignoreSeparation ? null : Separation.Active;
            var result = GrandTopasLogic.CalculateEverything(optical, separation ?? new SeparationDevicesConfiguration(), NamedPositions(), wavelength.Interaction, wavelength.Wavelength, true, background);
            if (!result.IsSuccess)
                return result;
            try
            {
                TargetSteps(result);
            }
            catch (RefusedException e)
            {
                return new WavelengthCalculationResult(e.Message, false) { Interaction = wavelength.Interaction, Output = wavelength.Wavelength };
            }
            return result;
        }

        /// <summary>
        /// Each calculated position in steps of its motor, by motor index.
        /// </summary>
        public Dictionary<int, int> TargetSteps(WavelengthCalculationResult result)
        {
            return result.MotorPositions.ToDictionary(d => d.Key, d =>
            {
                var motor = FindMotor(d.Key);
                if (!d.Value.IsPositionInSteps)
                    return motor.ToSteps(d.Value.Position);
                var steps = (int)Math.Round(d.Value.Position);
                if (steps < 0 || steps > motor.Configuration.MaximalPosition)
                    throw new RefusedException($"{motor.Name} can't go to {steps} steps: the range is 0 to {motor.Configuration.MaximalPosition}.");
                return steps;
            });
        }

        /// <summary>
        /// Starts the motors toward a successful calculation's positions; the output is then the
        /// calculated one.
        /// </summary>
        public void SetOutput(WavelengthCalculationResult result)
        {
            var targets = TargetSteps(result);
            var frozen = targets.Keys.Select(FindMotor).FirstOrDefault(d => d.IsFrozen);
            if (frozen != null)
                throw new RefusedException(frozen.Name + " is frozen.");
            foreach (var target in targets)
                FindMotor(target.Key).MoveTo(target.Value);
            Output = new OutputData
            {
                Wavelength = result.Output,
                Interaction = result.Interaction,
                OpticalDeviceOutputs = new Dictionary<int, double>(result.OpticalDeviceOutputs),
            };
        }

        private List<SinglePhysicalShutterConfiguration> ShutterConfigurations()
        {
            var shutters = ShutterControl.Shutters.ToList();
            if (!shutters.Any(d => d.Index == 0))
                shutters.Insert(0, new SinglePhysicalShutterConfiguration { Index = 0, Name = MainShutterName });
            return shutters;
        }

        public IndexedShutterState FindShutter(int index)
        {
            var shutter = Shutters.FirstOrDefault(d => d.Index == index);
            if (shutter == null)
                throw new RefusedException("The device has no shutter " + index + ".");
            return shutter;
        }

        public void SetShutter(int index, bool open)
        {
            FindShutter(index).StateExceptUntilNotice = open;
            if (index == 0)
            {
                foreach (var linked in ShutterConfigurations().Where(d => d.LinkWithMainShutter && d.Index != 0))
                    FindShutter(linked.Index).StateExceptUntilNotice = open;
            }
            UpdateShutters();
        }

        /// <summary>
        /// A shutter is held closed while the interlock is open, and (when its configuration says
        /// so) while a motor of its filter, or any motor when the filter is empty, stands in one
        /// of its enabled forbidden ranges.
        /// </summary>
        public void UpdateShutters()
        {
            var configurations = ShutterConfigurations();
            foreach (var shutter in Shutters)
            {
                var configuration = configurations.First(d => d.Index == shutter.Index);
                var reasons = new List<string>();
                if (IsInterlockOpen)
                    reasons.Add(InterlockCloseId);
                if (configuration.CloseOnForbiddenRanges && Motors.Any(d => (configuration.CloseOnForbiddenRangesFilter.Count == 0 || configuration.CloseOnForbiddenRangesFilter.Contains(d.Index)) && IsInForbiddenRange(d)))
                    reasons.Add(ForbiddenRangeCloseId);
                shutter.UntilNoticeCloseIDs = reasons;
                shutter.IsClosedUntilNotice = reasons.Count > 0;
                shutter.IsShutterOpen = shutter.StateExceptUntilNotice && !shutter.IsClosedUntilNotice;
            }
        }

        private static bool IsInForbiddenRange(SimulatedMotor motor)
        {
            var units = motor.ToUnits(motor.Position);
            return motor.Configuration.ForbiddenRanges.Any(d => d.IsEnabled && d.IsPositionInRange(units));
        }

        /// <summary>
        /// Pressing the interlock button opens the interlock; each release counts as a press for
        /// the authentication in progress.
        /// </summary>
        public void SetInterlock(bool open)
        {
            var released = IsInterlockOpen && !open;
            IsInterlockOpen = open;
            UpdateShutters();
            if (!released || AuthenticationTarget == null)
                return;
            InterlockPresses++;
            if (InterlockPresses < InterlockPressesToAuthenticate)
                return;
            AuthenticatedUsers.Add(AuthenticationTarget);
            var who = AuthenticationTarget.PCName ?? AuthenticationTarget.IP;
            AddMessage("Access granted to " + (string.IsNullOrEmpty(who) ? "a caller of unknown address" : who) + ".");
            AuthenticationTarget = null;
        }

        /// <summary>
        /// Keeps one state per power feedback of the active sensing configuration, carrying over
        /// the state of feedbacks that stay.
        /// </summary>
        public void UpdatePowerFeedbacks()
        {
            var configurations = Sensing.Active?.PowerFeedbacks.ToList() ?? new List<PowerFeedbackConfiguration>();
            PowerFeedbacks = configurations.Select(d => PowerFeedbacks.FirstOrDefault(f => f.Index == d.Index && f.PowerMeterIndex == d.PowerMeterIndex)
                                                        ?? new PowerFeedbackData { Index = d.Index, PowerMeterIndex = d.PowerMeterIndex }).ToList();
            FeedbacksMeasuringPid.RemoveWhere(d => !PowerFeedbacks.Any(f => f.Index == d));
        }

        /// <summary>
        /// What the meter reads for the present output: its calibration curve for the output's
        /// interaction gives the power expected with the laser fully open, scaled by the laser's
        /// attenuator (nothing while a connected laser gives no output) and valid only while the
        /// main shutter is open. A reference-only meter reads the expected power itself, and a
        /// meter held by an active power feedback reads that feedback's setpoint.
        /// </summary>
        public MeasuredOutputValue Read(PowerMeterConfiguration meter)
        {
            var expected = double.NaN;
            if (!Output.IsUndefined)
            {
                var curve = meter.CalibrationCurves.FirstOrDefault(d => string.IsNullOrWhiteSpace(d.TargetInteraction) || d.TargetInteraction.DoesExpandedInteractionMatch(Output.Interaction));
                expected = curve?.CalculateOutputWithOffset(Output.Wavelength) ?? double.NaN;
            }
            var reading = new MeasuredOutputValue { Interaction = Output.Interaction };
            if (double.IsNaN(expected))
                return reading;
            var feedback = PowerFeedbacks.FirstOrDefault(d => d.IsActive && d.PowerMeterIndex == meter.Index);
            if (meter.IsReferenceOnly)
                reading.Value = expected;
            else if (feedback != null)
                reading.Value = feedback.Setpoint;
            else
                reading.Value = expected * LaserOutputFraction;
            reading.IsValid = meter.IsReferenceOnly || FindShutter(0).IsShutterOpen;
            reading.AsExpectedValueInPercents = expected == 0 ? 0 : reading.Value / expected * 100;
            if (reading.IsValid)
                LastValidReadings[meter.Index] = reading;
            return reading;
        }

        /// <summary>
        /// The part of the full output the pump laser gives: its attenuator's while it emits,
        /// nothing while a connected laser does not, all of it with no laser connected.
        /// </summary>
        public double LaserOutputFraction => Laser.State.IsConnected ? (Laser.IsEmitting ? Laser.State.AttenuatorPercentage / 100 : 0) : 1;

        public void AddFailure(string description)
        {
            Trace.WriteLine("Failure: " + description);
            Failures.Add(new GeneralFailure { GUID = Guid.NewGuid().ToString(), Description = description });
            Failures.RemoveRange(0, Math.Max(0, Failures.Count - KeptFailuresAndMessages));
        }

        public void AddMessage(string description)
        {
            Trace.WriteLine("Message: " + description);
            Messages.Add(new GeneralPurposeMessage { GUID = Guid.NewGuid().ToString(), Description = description });
            Messages.RemoveRange(0, Math.Max(0, Messages.Count - KeptFailuresAndMessages));
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
