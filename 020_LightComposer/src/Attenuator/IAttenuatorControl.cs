/*
 * Describes an attenuator with fixed transmission limits, a writable target, a read-back actual
 * value and change notification.
 */
using System.ComponentModel;

namespace LightComposer.Attenuator
{
    public interface IAttenuatorControl : INotifyPropertyChanged
    {
        double MinTransmissionPercent { get; }

        double MaxTransmissionPercent { get; }

        double TargetTransmission { get; set; }

        double ActualTransmission { get; }
    }
}
