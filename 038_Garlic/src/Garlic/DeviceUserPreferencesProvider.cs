/*
 * Holds the preferences of the currently connected device and stores them through
 * ISettingsPersister as indented JSON, one key per serial number. The constructor loads them and
 * subscribes to serial-number changes, which replace the whole object and raise change events for
 * WavelengthUnits and DeviceColor. Every getter and setter works under _Lock. Each save rewrites
 * the whole object, and PropertyChanged is raised after the lock is released.
 */
using Mint.Services;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Utils;

namespace Garlic
{
    /// <summary>
    /// Keeps the user's preferences for the device a tab is set to: one JSON value per serial
    /// number in the settings persister, read again whenever the tab connects to another device.
    /// Motor preferences not saved yet come back as defaults for that motor.
    /// </summary>
    public class DeviceUserPreferencesProvider : IDeviceUserPreferencesProvider
    {
        private readonly ServicesProvider ServicesProvider;
        private readonly ISettingsPersister Persister;
        private readonly IDisposable SerialNumberSubscription;
        private readonly object _Lock = new object();
        /// <summary>
        /// Replaced as a whole on device change; read and changed only under _Lock.
        /// </summary>
        private PerDeviceUserPreferences Preferences;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public DeviceUserPreferencesProvider(ServicesProvider servicesProvider, ISettingsPersister persister)
        {
            ServicesProvider = servicesProvider;
            Persister = persister;
            Preferences = Read(ServicesProvider.SerialNumber);
            // The lock keeps a reload from interleaving with a save in progress; the change events
            // follow outside it.
            SerialNumberSubscription = ServicesProvider.ConnectedDeviceSerialNumberChanged.Subscribe(serialNumber =>
            {
                lock (_Lock)
                {
                    Preferences = Read(serialNumber);
                }
                OnPropertyChanged(nameof(WavelengthUnits));
                OnPropertyChanged(nameof(DeviceColor));
            });
        }

        /// <summary>
        /// Serial number ABC is stored under "ABC.json".
        /// </summary>
        private static string KeyOf(string serialNumber) => serialNumber + ".json";

        private PerDeviceUserPreferences Read(string serialNumber)
        {
            try
            {
                // The JSON text null deserializes to null and falls through to the defaults.
                var read = JsonConvert.DeserializeObject<PerDeviceUserPreferences>(Persister.ReadValue(KeyOf(serialNumber)));
                if (read != null)
                    return read;
            }
            catch (FileNotFoundException)
            {
                // Nothing saved yet for this device: it starts from the defaults.
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                // Unreadable or malformed data is logged and replaced by defaults; other exception
                // types still propagate.
                exceptionLogger.logException(ex);
            }
            // The defaults carry the serial number, since Write takes the key from it.
            return new PerDeviceUserPreferences { SerialNumber = serialNumber };
        }

        /// <summary>
        /// Called under the lock.
        /// </summary>
        private void Write()
        {
            // Persister failures are not caught here and reach the caller of the save.
            Persister.WriteValue(KeyOf(Preferences.SerialNumber), JsonConvert.SerializeObject(Preferences, Formatting.Indented));
        }

        public MotorUserPreferences GetMotorPreferences(int motorIndex)
        {
            lock (_Lock)
            {
                // A stored entry is returned itself, so changing it alters memory but not the
                // stored JSON until saved; an unsaved motor gets a fresh object that is not added
                // to the list.
                return Preferences.MotorsPreferences.FirstOrDefault(x => x.MotorIndex == motorIndex)
                    ?? new MotorUserPreferences { MotorIndex = motorIndex };
            }
        }

        public void SaveMotorPreferences(MotorUserPreferences motorUserPreferences)
        {
            lock (_Lock)
            {
                // Removing by index before adding keeps at most one entry per motor.
                Preferences.MotorsPreferences.RemoveAll(x => x.MotorIndex == motorUserPreferences.MotorIndex);
                Preferences.MotorsPreferences.Add(motorUserPreferences);
                Write();
            }
        }

        public OutputControlPreferences GetOutputControlPreferences()
        {
            lock (_Lock)
            {
                return Preferences.OutputControlPreferences;
            }
        }

        public void SaveOutputControlPreferences(OutputControlPreferences preferences)
        {
            lock (_Lock)
            {
                Preferences.OutputControlPreferences = preferences;
                Write();
            }
        }

        public WavelengthUnits WavelengthUnits
        {
            get { lock (_Lock) return Preferences.WavelengthUnits; }
            set
            {
                lock (_Lock)
                {
                    // An equal value neither writes nor notifies; the return leaves the setter
                    // from inside the lock.
                    if (Preferences.WavelengthUnits == value) return;
                    Preferences.WavelengthUnits = value;
                    Write();
                }
                // Raised after the lock is released, so handlers run without _Lock held.
                OnPropertyChanged();
            }
        }

        public string DeviceColor
        {
            get { lock (_Lock) return Preferences.DeviceColor; }
            set
            {
                lock (_Lock)
                {
                    if (Preferences.DeviceColor == value) return;
                    Preferences.DeviceColor = value;
                    Write();
                }
                OnPropertyChanged();
            }
        }

        public void Dispose()
        {
            // Only stops reloading; nothing is written here.
            SerialNumberSubscription.Dispose();
        }
    }
}
