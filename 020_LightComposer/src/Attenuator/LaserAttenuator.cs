/*
 * Exposes the pump laser's attenuator as an IAttenuatorControl. A set value is clamped, rounded to
 * a whole percent, sent to the laser service and remembered as the target. A 500 ms poll reads the
 * actual value from the laser's state and raises a change only when it differs from the last one
 * seen.
 */
using System;
using System.ComponentModel;
using Garlic;
using Utils;

namespace LightComposer.Attenuator
{
    /// <summary>
    /// The pump laser's own attenuator, in whole percent.
    /// </summary>
    public sealed class LaserAttenuator : IAttenuatorControl, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private readonly UpdateStateHelper _looper;
        /// <summary>
        /// NaN means nothing has been polled yet. Because NaN equals NaN under Equals, an actual
        /// value that stays unknown raises no change.
        /// </summary>
        private double _lastActual = double.NaN;
        private double _targetTransmission = double.NaN;

        public LaserAttenuator(Locator topas)
        {
            Topas = topas;
            // Exceptions thrown while polling are ignored, so a missing laser state does not stop
            // the loop.
            _looper = new UpdateStateHelper(TimeSpan.FromMilliseconds(500), RaiseChanges) { IgnoreExceptions = true };
        }

        private Locator Topas { get; }

        public double MinTransmissionPercent => 0;

        public double MaxTransmissionPercent => 100;

        /// <summary>
        /// The last requested value, or the laser's own until one is requested.
        /// </summary>
        public double TargetTransmission
        {
            get => double.IsNaN(_targetTransmission) ? ActualTransmission : _targetTransmission;
            set
            {
                // Clamped to 0–100, then rounded with Math.Round's default banker's rounding:
                // 123.4 gives 100, 42.6 gives 43, 42.5 gives 42 and -5 gives 0.
                var percentage = (int)Math.Round(Math.Max(MinTransmissionPercent, Math.Min(MaxTransmissionPercent, value)));
                // The command is sent before the target is stored, so the stored target is always
                // the whole percentage actually sent.
                Topas.ServicesProvider.LaserService.SetAttenuatorPercentage(percentage);
                _targetTransmission = percentage;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TargetTransmission)));
            }
        }

        /// <summary>
        /// This is NaN whenever any link in the chain to the laser state is null.
        /// </summary>
        public double ActualTransmission => Topas?.LaserControlViewModel?.FullState?.AttenuatorPercentage ?? double.NaN;

        private void RaiseChanges()
        {
            var actual = ActualTransmission;
            if (actual.Equals(_lastActual)) return;
            _lastActual = actual;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActualTransmission)));
        }

        public void Dispose()
        {
            _looper.Dispose();
        }
    }
}
