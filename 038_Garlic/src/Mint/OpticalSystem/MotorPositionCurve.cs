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
}
