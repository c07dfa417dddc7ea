using System;
using System.ComponentModel;
using Garlic;
using Mint;
using Serilog;
using Utils;

namespace LightComposer.Attenuator
{
    /// <summary>
    /// An attenuator driven by a device motor whose super units are the transmission in percent.
    /// The motor is looked up on every use, so it is found once the motor list is loaded.
    /// </summary>
    public sealed class AttenuatorControlViaMotorSuperUnits : IAttenuatorControl, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private readonly Func<MotorClient> _getMotor;
        private readonly UpdateStateHelper _looper;
        private double _lastActualInUnits = double.NaN;
        private double _lastTarget = double.NaN;

        public AttenuatorControlViaMotorSuperUnits(Func<MotorClient> getMotor, LeanLocator topas, ILogger logger)
        {
            _getMotor = getMotor;
            Topas = topas;
            Logger = logger;
            _looper = new UpdateStateHelper(TimeSpan.FromMilliseconds(500), RaiseChanges) { IgnoreExceptions = true };
        }

        private LeanLocator Topas { get; }

        private ILogger Logger { get; }

        private MotorClient Motor => _getMotor();

        public double MinTransmissionPercent
        {
            get
            {
                var motor = Motor;
                if (motor == null) return 0;
                return Math.Max(0, Math.Min(motor.ConvertUnitsToSuperUnits(motor.MinimalPositionInUnits), motor.ConvertUnitsToSuperUnits(motor.MaximalPositionInUnits)));
            }
        }

        public double MaxTransmissionPercent
        {
            get
            {
                var motor = Motor;
                if (motor == null) return 100;
                return Math.Min(100, Math.Max(motor.ConvertUnitsToSuperUnits(motor.MinimalPositionInUnits), motor.ConvertUnitsToSuperUnits(motor.MaximalPositionInUnits)));
            }
        }

        /// <summary>
        /// NaN while the motor is not found; setting it then does nothing but log.
        /// </summary>
        public double TargetTransmission
        {
            get => Motor?.TargetPositionInSuperUnits ?? double.NaN;
            set
            {
                var motor = Motor;
                if (motor == null)
                {
                    Logger.Warning("Attenuator motor was not found, transmission {value} % was not set", value);
                    return;
                }

                motor.TargetPositionInSuperUnits = value;
                RaiseChanges();
            }
        }

        public double ActualTransmission
        {
            get
            {
                var motor = Motor;
                return motor == null ? double.NaN : motor.ConvertUnitsToSuperUnits(motor.ActualPositionInUnits);
            }
        }

        /// <summary>
        /// Compares the motor's own values, not transmissions: the poll runs on a pool thread and
        /// the super units conversion is left to the readers.
        /// </summary>
        private void RaiseChanges()
        {
            var motor = Motor;
            var actual = motor?.ActualPositionInUnits ?? double.NaN;
            if (!actual.Equals(_lastActualInUnits))
            {
                _lastActualInUnits = actual;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActualTransmission)));
            }

            var target = motor?.TargetPositionInSuperUnits ?? double.NaN;
            if (!target.Equals(_lastTarget))
            {
                _lastTarget = target;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TargetTransmission)));
            }
        }

        public void Dispose()
        {
            _looper.Dispose();
        }
    }
}
