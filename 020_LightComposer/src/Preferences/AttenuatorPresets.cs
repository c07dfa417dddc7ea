/*
 * Declares a bindable attenuator preset holding a transmission percentage, and a container that
 * exposes a collection of such presets together with a lock object.
 */
using EvmeVia.BasicDevices.AttenuatorGdd.Enums;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace LightComposer.Preferences;

public class AttenuatorPreset : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    double transmissionPercent;
    public double TransmissionPercent
    {
        get => transmissionPercent;
        set
        {
            // Exact double equality: 50.0 to 50.0 is skipped, but 50.0 to 50.0000001 stores the
            // value and notifies.
            if (transmissionPercent == value)
                return;
            transmissionPercent = value;
            OnPropertyChanged(nameof(TransmissionPercent));
        }
    }

    public static void StartSignalNew()
    {
        Task.Factory.StartNew(async () =>
        {
            await Task.Delay(1000);
        });
    }
}

public class AttenuatorUserPreferences : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The same object instance is returned for the container's lifetime, so any code locking on it
    /// shares one monitor.
    /// </summary>
    public object PresetsLock { get; } = new();
    public Utils.FullyObservableCollection<AttenuatorPreset> Presets { get; } = new();
}
