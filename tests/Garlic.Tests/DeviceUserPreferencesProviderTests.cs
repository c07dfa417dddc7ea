/*
 * Checks that the per-device user preferences provider returns defaults without writing, saves
 * motor and output settings and the wavelength unit through its persister under the device's
 * serial number, raises only the expected change notification, and that a new provider on the same
 * persister reads everything back.
 */
using System.Collections.Generic;
using System.IO;
using Garlic;
using Mint.Services;
using Newtonsoft.Json;
using Xunit;

public class DeviceUserPreferencesProviderTests
{
    /// <summary>
    /// Keeps values in memory. A missing key throws FileNotFoundException, which the provider must
    /// survive, because the store starts empty.
    /// </summary>
    class MemoryPersister : ISettingsPersister
    {
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();

        public string ReadValue(string key)
        {
            if (!Values.TryGetValue(key, out var value))
                throw new FileNotFoundException(key);
            return value;
        }

        public void WriteValue(string key, string value)
        {
            Values[key] = value;
        }
    }

    [Fact]
    public void Preferences_AreKeptPerSerialNumber_AndReadByTheNextProvider()
    {
        var persister = new MemoryPersister();
        using (var services = new ServicesProvider(new UserAccessLevel(), null))
        {
            using (var preferences = new DeviceUserPreferencesProvider(services, persister))
            {
                Assert.Equal(1, preferences.GetMotorPreferences(1).MotorIndex);
                // Reading default motor preferences writes nothing.
                Assert.Empty(persister.Values);

                var motor = preferences.GetMotorPreferences(2);
                motor.SliderStepSize = 5;
                preferences.SaveMotorPreferences(motor);
                var output = preferences.GetOutputControlPreferences();
                output.WavelengthStepSize = 7;
                preferences.SaveOutputControlPreferences(output);
                var notified = new List<string>();
                preferences.PropertyChanged += (s, e) => notified.Add(e.PropertyName);
                preferences.WavelengthUnits = WavelengthUnits.Cm1;
                // Setting the unit raises exactly one notification, for WavelengthUnits.
                Assert.Equal(new[] { nameof(IDeviceUserPreferencesProvider.WavelengthUnits) }, notified);
            }

            // No device is connected, so the key is ServicesProvider.InvalidSerialNumber plus
            // ".json".
            var key = ServicesProvider.InvalidSerialNumber + ".json";
            var saved = JsonConvert.DeserializeObject<PerDeviceUserPreferences>(persister.Values[key]);
            Assert.Equal(ServicesProvider.InvalidSerialNumber, saved.SerialNumber);

            using (var next = new DeviceUserPreferencesProvider(services, persister))
            {
                // A new provider on the same store reads the saved values back.
                Assert.Equal(5, next.GetMotorPreferences(2).SliderStepSize);
                Assert.Equal(7, next.GetOutputControlPreferences().WavelengthStepSize);
                Assert.Equal(WavelengthUnits.Cm1, next.WavelengthUnits);
                // A value never saved keeps its default.
                Assert.Equal("Cobalt", next.DeviceColor);
            }
        }
    }
}
