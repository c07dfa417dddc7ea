/*
 * Defines a bindable output preset, with a wavelength and a GDD that are both NaN until assigned,
 * and the user preferences that own a collection of such presets plus behaviour switches. Setters
 * store a value and raise PropertyChanged only when it differs from the current one. The GDD
 * setter also announces the derived HasGDD. UserPreferences listens to its own Presets collection
 * and republishes every change to it as Presets and HasAnyPresets notifications.
 */
using Newtonsoft.Json;
using System.ComponentModel;
using EvmeVia.BasicDevices.AttenuatorGdd.Enums;
using Newtonsoft.Json.Converters;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace LightComposer.Preferences;

public class OutputPreset : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// NaN marks "not set". Because NaN never compares equal, assigning NaN while the value is
    /// already NaN passes the check and still raises a notification.
    /// </summary>
    double wavelength = double.NaN;
    public double Wavelength
    {
        get => wavelength;
        set
        {
            if (wavelength == value)
            {
                return;
            }

            wavelength = value;
            OnPropertyChanged(nameof(Wavelength));
        }
    }
    double gdd = double.NaN;
    public double GDD
    {
        get => gdd;
        set
        {
            if (gdd == value)
            {
                return;
            }

            gdd = value;
            // HasGDD is computed from GDD, so it must be announced whenever GDD changes. Otherwise
            // bindings to it would keep showing the old value.
            OnPropertyChanged(nameof(HasGDD));
            OnPropertyChanged(nameof(GDD));
        }
    }

    /// <summary>
    /// Excluded from JSON because it is derived; it is false until GDD receives a non-NaN value.
    /// </summary>
    [JsonIgnore]
    public bool HasGDD => !double.IsNaN(GDD);

    public static void StartSignalNew()
    {
        Task.Factory.StartNew(async () =>
        {
            await Task.Delay(1000);
        });
    }
}

public class UserPreferences : INotifyPropertyChanged
{
    /// <summary>
    /// Recomputed on each read; Presets_CollectionChanged raises its notification so bindings
    /// re-read it.
    /// </summary>
    public bool HasAnyPresets => Presets.Any();
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    NewWavelengthGddLogic newWavelengthGddLogic = NewWavelengthGddLogic.ZeroOrNearest;

    /// <summary>
    /// Serialized as the enum member's name instead of its integer value.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public NewWavelengthGddLogic NewWavelengthGDDLogic
    {
        get => newWavelengthGddLogic;
        set
        {
            if (newWavelengthGddLogic == value)
            {
                return;
            }

            newWavelengthGddLogic = value;
            OnPropertyChanged(nameof(NewWavelengthGDDLogic));
        }
    }
    bool preferFastTuningForSmallGDDSteps = false;
    public bool PreferFastTuningForSmallGDDSteps
    {
        get => preferFastTuningForSmallGDDSteps;
        set
        {
            if (preferFastTuningForSmallGDDSteps == value)
            {
                return;
            }

            preferFastTuningForSmallGDDSteps = value;
            OnPropertyChanged(nameof(PreferFastTuningForSmallGDDSteps));
        }
    }

    bool useGDDPresetCalibrationCurve = false;
    public bool UseGDDPresetCalibrationCurve
    {
        get => useGDDPresetCalibrationCurve;
        set
        {
            if (useGDDPresetCalibrationCurve == value)
            {
                return;
            }

            useGDDPresetCalibrationCurve = value;
            OnPropertyChanged(nameof(UseGDDPresetCalibrationCurve));
        }
    }

    /// <summary>
    /// Ordinal comparison makes the name case-sensitive, so "default" would count as a change from
    /// "DEFAULT".
    /// </summary>
    string activeGDDPresetCalibrationCurve = "DEFAULT";
    public string ActiveGDDPresetCalibrationCurve
    {
        get => activeGDDPresetCalibrationCurve;
        set
        {
            if (string.Equals(activeGDDPresetCalibrationCurve, value, StringComparison.Ordinal))
            {
                return;
            }

            activeGDDPresetCalibrationCurve = value;
            OnPropertyChanged(nameof(ActiveGDDPresetCalibrationCurve));
        }
    }

    /// <summary>
    /// Unlike the other switches, remote control starts allowed.
    /// </summary>
    bool allowRemoteControl = true;
    public bool AllowRemoteControl
    {
        get => allowRemoteControl;
        set
        {
            if (allowRemoteControl == value)
            {
                return;
            }

            allowRemoteControl = value;
            OnPropertyChanged(nameof(AllowRemoteControl));
        }
    }

    public UserPreferences()
    {
        // Presets is initialized by its property initializer before the constructor body runs, so
        // the subscription is safe. Because the property is get-only, the subscribed collection
        // stays the one in use.
        Presets.CollectionChanged += Presets_CollectionChanged;
    }

    /// <summary>
    /// The same object instance is returned for the preferences' lifetime, so any code locking on
    /// it shares one monitor.
    /// </summary>
    public object PresetsLock { get; } = new();
    public Utils.FullyObservableCollection<OutputPreset> Presets { get; } = new();

    /// <summary>
    /// Runs for every collection change (add, remove, replace, move, reset) and raises the Presets
    /// notification before HasAnyPresets.
    /// </summary>
    void Presets_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(Presets));
        OnPropertyChanged(nameof(HasAnyPresets));
    }
}
