/*
 * Holds the output-beam stabilization settings as bindable objects: three boolean switches and a
 * collection of InteractionWithRange entries, each pairing a Type string with a DoubleRange. Every
 * setter compares the incoming value with the stored one and returns early when they match. Only a
 * real change stores the value and raises PropertyChanged, so listeners get one notification per
 * change.
 */
using Mint.Abstractions.Generic;
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace LightComposer.Configuration;

public class OutputBeamStabilizationParameters : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Stabilization starts enabled, while both other switches start off.
    /// </summary>
    bool isEnabled = true;
    public bool IsEnabled
    {
        get => isEnabled;
        set
        {
            if (isEnabled == value)
            {
                return;
            }
            isEnabled = value;
            OnPropertyChanged(nameof(IsEnabled));
        }
    }
    bool setDefaultPP = false;
    public bool SetDefaultPP
    {
        get => setDefaultPP;
        set
        {
            if (setDefaultPP == value)
            {
                return;
            }
            setDefaultPP = value;
            OnPropertyChanged(nameof(SetDefaultPP));
        }
    }
    bool usePerOutputGuesses = false;
    public bool UsePerOutputGuesses
    {
        get => usePerOutputGuesses;
        set
        {
            if (usePerOutputGuesses == value)
            {
                return;
            }
            usePerOutputGuesses = value;
            OnPropertyChanged(nameof(UsePerOutputGuesses));
        }
    }
    /// <summary>
    /// Starts as an empty collection, so ValidRanges is non-null unless a caller assigns null.
    /// </summary>
    Utils.FullyObservableCollection<InteractionWithRange> validRanges = new();
    public Utils.FullyObservableCollection<InteractionWithRange> ValidRanges
    {
        get => validRanges;
        set
        {
            // Equals(object, object) decides sameness here, so assigning the instance already held
            // raises no notification.
            if (Equals(ValidRanges, value))
            {
                return;
            }
            validRanges = value;
            OnPropertyChanged(nameof(ValidRanges));
        }
    }
}

public class InteractionWithRange : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    string type = "";
    public string Type
    {
        get => type;
        set
        {
            // The ordinal comparison is case-sensitive, so changing "a" to "A" counts as a change
            // and raises PropertyChanged.
            if (string.Equals(type, value, StringComparison.Ordinal))
            {
                return;
            }
            type = value;
            OnPropertyChanged(nameof(Type));
        }
    }
    DoubleRange range = new();
    public DoubleRange Range
    {
        get => range;
        set
        {
            // Sameness is whatever DoubleRange's Equals reports.
            if (Equals(range, value))
            {
                return;
            }
            range = value;
            OnPropertyChanged(nameof(Range));
        }
    }
}
