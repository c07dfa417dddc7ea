using System;
using System.Runtime.Serialization;

namespace Mint.OpticalSystem;

[DataContract]
public class MotorPositionCurve : CalibrationPositionCurveBase<CurvePoint>
{
    /// <summary>
    /// The index of the motor
    /// </summary>
    [DataMember]
    public int MotorIndex
    {
        get => _motorIndex;
        set
        {
            // Skips the change notice when the index is unchanged, so bound views are only told
            // about real changes.
            if (_motorIndex == value)
            {
                return;
            }

            _motorIndex = value;
            OnPropertyChanged(nameof(MotorIndex));
        }
    }

    private int _motorIndex;

    [DataMember]
    public string MotorTitle
    {
        get => _motorTitle;
        set
        {
            // Ordinal comparison, so titles differing only in case count as a change, and null set
            // over null raises nothing.
            if (string.Equals(_motorTitle, value, StringComparison.Ordinal))
            {
                return;
            }

            _motorTitle = value;
            OnPropertyChanged(nameof(MotorTitle));
        }
    }

    private string _motorTitle;

    /// <summary>
    /// How this curve's position combines with positions other devices give the same motor.
    /// </summary>
    [DataMember]
    public PositionConflictOption ConflictOption
    {
        get => _conflictOption;
        set
        {
            if (_conflictOption == value)
            {
                return;
            }

            _conflictOption = value;
            OnPropertyChanged(nameof(ConflictOption));
        }
    }

    private PositionConflictOption _conflictOption;

    /// <summary>
    /// Added to the position when the output is set for a background measurement; an interaction
    /// can measure background when one of its curves has a non-zero value.
    /// </summary>
    [DataMember]
    public double BackgroundOffset
    {
        get => _backgroundOffset;
        set
        {
            if (_backgroundOffset == value)
            {
                return;
            }

            _backgroundOffset = value;
            OnPropertyChanged(nameof(BackgroundOffset));
        }
    }

    private double _backgroundOffset;
}
