/*
 * Starts a device server, adds and activates a sensing configuration with two ambient sensors, and
 * checks that the ambient sensors view model lists both sensors with their settings and live
 * readings.
 */
using System.Linq;
using System.Threading.Tasks;
using Garlic;
using Mint.Sensing;
using Mint.Services;
using Newtonsoft.Json;
using Xunit;

[Collection("Device servers")]
public class AmbientSensorsTests
{
    [Fact]
    public async Task AmbientSensors_ShowTheActiveSensingConfigurationsSensors_WithTheirReadings()
    {
        using (var device = await Device.StartAsync())
        {
            var sensing = new SensingConfiguration { Name = "Sensors" };
            sensing.AmbientSensors.Add(new AmbientSensorConfiguration { Index = 0, Name = "Demo", HardwareType = AbmientSensorHardwareType.Demo, Type = AmbientSensorType.Temperature, MinAllowedValue = 15, MaxAllowedValue = 30, CloseShuttersIfExceedsMax = true });
            sensing.AmbientSensors.Add(new AmbientSensorConfiguration { Index = 1, Name = "Air", HardwareType = AbmientSensorHardwareType.EthMotorBoardDigital, Type = AmbientSensorType.Humidity, MinAllowedValue = 20, MaxAllowedValue = 60, RequiredAccessLevel = 1 });
            // The configuration is added as JSON over a raw POST and then made active through the
            // service by its GUID.
            device.SendRaw("POST", MintServicesPaths.SensingConfiguration, "/AddNewConfiguration", JsonConvert.SerializeObject(sensing));
            device.Services.SensingConfigurationService.SetActiveConfiguration(sensing.GUID);

            using (var sensors = new AmbientSensorsViewModel(device.Services, new ShownDialogs()))
            {
                // Allows up to 10 s for the view model to load the two sensors.
                Device.WaitUntil(() => sensors.Sensors.Count == 2, 10, "sensors");
                var demo = sensors.Sensors.Single(d => d.Index == 0);
                Assert.Equal("Demo", demo.Name);
                // The demo sensor reads 999, above its 30 °C maximum, so it is out of range.
                Assert.Equal(999, demo.MeasuredValue);
                Assert.Equal("°C", demo.UnitName);
                Assert.False(demo.IsWithinAllowedRange);
                Assert.True(demo.CloseShuttersIfExceedsMax);
                var air = sensors.Sensors.Single(d => d.Index == 1);
                Assert.Equal(AmbientSensorType.Humidity, air.Type);
                Assert.Equal(1, air.RequiredAccessLevel);
                // The humidity reading of 37 to 43 lies inside its 20 to 60 limits.
                Assert.InRange(air.MeasuredValue, 37, 43);
                Assert.True(air.IsWithinAllowedRange);
                Assert.True(air.IsCurrentlyActive);
            }
        }
    }
}
