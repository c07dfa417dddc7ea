using System;
using System.Runtime.Serialization;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// The output another device (by serial number) should be given for this interaction's
    /// wavelength, using one of that device's interactions ("*" for any).
    /// </summary>
    [DataContract]
    public class DeviceOutputCurve : CalibrationPositionCurveBase<CurvePoint>
    {
        [DataMember]
        public string TargetDeviceSerialNumber
        {
            get => _targetDeviceSerialNumber;
            set
            {
                if (string.Equals(_targetDeviceSerialNumber, value, StringComparison.Ordinal)) return;
                _targetDeviceSerialNumber = value;
                OnPropertyChanged();
            }
        }
        private string _targetDeviceSerialNumber = "";

        [DataMember]
        public string TargetDeviceInteractionToUse
        {
            get => _targetDeviceInteractionToUse;
            set
            {
                if (string.Equals(_targetDeviceInteractionToUse, value, StringComparison.Ordinal)) return;
                _targetDeviceInteractionToUse = value;
                OnPropertyChanged();
            }
        }
        private string _targetDeviceInteractionToUse = "*";
    }
}
