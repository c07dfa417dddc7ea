/*
 * Per-device preferences contract: motor preferences read by index and saved as whole objects,
 * output-control preferences, and settable wavelength units and device color. It is disposable and
 * implements INotifyPropertyChanged.
 */
using Mint.Hardware.EthMotorBoardV0;
using Mint.Services;
using System;
using System.ComponentModel;

namespace Garlic
{
    public interface IDeviceUserPreferencesProvider : IDisposable, INotifyPropertyChanged
    {
        MotorUserPreferences GetMotorPreferences(int motorIndex);
        void SaveMotorPreferences(MotorUserPreferences motorUserPreferences);

        OutputControlPreferences GetOutputControlPreferences();
        void SaveOutputControlPreferences(OutputControlPreferences preferences);

        WavelengthUnits WavelengthUnits { get; set; }

        string DeviceColor {get;set;}
    }
}
