// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: the pump laser, simulated. It has a fixed table of presets; executing one, going to
// standby and changing the attenuator pass through a transition state before the laser settles.
using System;
using System.Collections.Generic;
using System.Linq;
using BasicLaserInterface;
using Mint.Laser;
using Mint.Services;

namespace DeviceServer
{
    public class SimulatedLaser
    {
        public static readonly TimeSpan TransitionTime = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// The presets stored in the simulated laser: the repetition rate and pulse energy it
        /// gives at the preset's divider and attenuator.
        /// </summary>
        private static readonly List<GeneralPreset> PresetTable = new List<GeneralPreset>
        {
            new GeneralPreset { PresetIndex = 0, Name = "1 kHz", RepetitionRate = 1, PPDivider = 1, PulseEnergyMicroJoules = 1000, AttenuatorPercentage = 100 },
            new GeneralPreset { PresetIndex = 1, Name = "10 kHz", RepetitionRate = 10, PPDivider = 1, PulseEnergyMicroJoules = 200, AttenuatorPercentage = 100 },
            new GeneralPreset { PresetIndex = 2, Name = "100 kHz", RepetitionRate = 100, PPDivider = 1, PulseEnergyMicroJoules = 20, AttenuatorPercentage = 100 },
        };

        private LaserStatus statusAfterTransition;
        private DateTime transitionEnd;

        public LaserControlConfiguration Configuration { get; private set; }

        /// <summary>
        /// SelectedPresetIndex is -1 until a preset is executed.
        /// </summary>
        public FullLaserState State { get; } = new FullLaserState { SelectedPresetIndex = -1, PulsePickerDivider = 1, AttenuatorPercentage = 100, TargetAttenuatorPercentage = 100 };

        public SimulatedLaser(LaserControlConfiguration configuration)
        {
            Connect(configuration);
        }

        /// <summary>
        /// The simulated laser answers at any address; a configuration without an address
        /// connects only when it is of the Fake type.
        /// </summary>
        public void Connect(LaserControlConfiguration configuration)
        {
            Configuration = configuration;
            State.IsConnected = configuration.Type == LaserControllerType.Fake || !string.IsNullOrWhiteSpace(configuration.Address);
            State.ActualStatus = State.IsConnected ? LaserStatus.Standby : LaserStatus.Disconnected;
            State.IsOutputEnabled = false;
            statusAfterTransition = State.ActualStatus;
        }

        public bool IsEmitting => State.ActualStatus == LaserStatus.Operational && State.IsOutputEnabled;

        public List<GeneralPreset> GetPresets()
        {
            return PresetTable.Select(d => new GeneralPreset
            {
                PresetIndex = d.PresetIndex,
                Name = d.Name,
                RepetitionRate = d.RepetitionRate,
                PPDivider = d.PPDivider,
                PulseEnergyMicroJoules = d.PulseEnergyMicroJoules,
                AttenuatorPercentage = d.AttenuatorPercentage,
                Power = d.PulseEnergyMicroJoules * d.RepetitionRate / 1000,
                IsCurrentlyActive = State.SelectedPresetIndex == d.PresetIndex && State.ActualStatus == LaserStatus.Operational,
            }).ToList();
        }

        public void ExecutePreset(int index)
        {
            CheckSettled();
            var preset = PresetTable.FirstOrDefault(d => d.PresetIndex == index);
            if (preset == null)
                throw new RefusedException("The laser has no preset " + index + ".");
            State.SelectedPresetIndex = index;
            State.PulsePickerDivider = preset.PPDivider;
            State.TargetAttenuatorPercentage = preset.AttenuatorPercentage;
            State.IsOutputEnabled = false;
            StartTransition(LaserStatus.Ignition, LaserStatus.Operational);
        }

        public void GoToStandby()
        {
            CheckSettled();
            State.IsOutputEnabled = false;
            StartTransition(LaserStatus.GoingToStandby, LaserStatus.Standby);
        }

        public void SetOutput(bool enabled)
        {
            CheckConnected();
            if (enabled && State.ActualStatus != LaserStatus.Operational)
                throw new RefusedException("The laser gives no output in " + State.ActualStatus + ".");
            State.IsOutputEnabled = enabled;
        }

        public void SetPulsePickerDivider(int divider)
        {
            CheckConnected();
            if (divider < 1)
                throw new RefusedException("The pulse picker divider must be at least 1.");
            State.PulsePickerDivider = divider;
        }

        /// <summary>
        /// While the laser operates the attenuator moves (Attenuating); otherwise it is set at once.
        /// </summary>
        public void SetAttenuatorPercentage(double percentage)
        {
            CheckSettled();
            if (percentage < 0 || percentage > 100)
                throw new RefusedException("The attenuator takes 0 to 100 %.");
            State.TargetAttenuatorPercentage = percentage;
            if (State.ActualStatus == LaserStatus.Operational)
                StartTransition(LaserStatus.Attenuating, LaserStatus.Operational);
            else
                State.AttenuatorPercentage = percentage;
        }

        /// <summary>
        /// Ends a transition whose time is up, and works out what the laser gives now.
        /// </summary>
        public void Advance(DateTime now)
        {
            if (State.ActualStatus != statusAfterTransition && now >= transitionEnd)
            {
                State.ActualStatus = statusAfterTransition;
                State.AttenuatorPercentage = State.TargetAttenuatorPercentage;
            }
            var preset = PresetTable.FirstOrDefault(d => d.PresetIndex == State.SelectedPresetIndex);
            var operating = preset != null && (State.ActualStatus == LaserStatus.Operational || State.ActualStatus == LaserStatus.Attenuating);
            State.RepetitionRate = operating ? preset.RepetitionRate * preset.PPDivider / State.PulsePickerDivider : 0;
            State.PulseEnergy = operating ? preset.PulseEnergyMicroJoules * State.AttenuatorPercentage / preset.AttenuatorPercentage : 0;
            State.Power = State.PulseEnergy * State.RepetitionRate / 1000;
        }

        private void StartTransition(LaserStatus during, LaserStatus after)
        {
            State.ActualStatus = during;
            statusAfterTransition = after;
            transitionEnd = DateTime.Now + TransitionTime;
        }

        private void CheckConnected()
        {
            if (!State.IsConnected)
                throw new RefusedException("No laser is connected.");
        }

        private void CheckSettled()
        {
            CheckConnected();
            if (State.ActualStatus != statusAfterTransition)
                throw new RefusedException("The laser is busy: " + State.ActualStatus + ".");
        }

        public FullLaserState GetState()
        {
            return new FullLaserState
            {
                IsConnected = State.IsConnected,
                IsOutputEnabled = State.IsOutputEnabled,
                PulsePickerDivider = State.PulsePickerDivider,
                AttenuatorPercentage = State.AttenuatorPercentage,
                TargetAttenuatorPercentage = State.TargetAttenuatorPercentage,
                Power = State.Power,
                RepetitionRate = State.RepetitionRate,
                PulseEnergy = State.PulseEnergy,
                ActualStatus = State.ActualStatus,
                SelectedPresetIndex = State.SelectedPresetIndex,
            };
        }
    }
}
