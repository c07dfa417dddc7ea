using System.IO;
using System.Threading.Tasks;

namespace Garlic
{
    /// <summary>
    /// Gives the connected self-hosted server the measurements it reads its hardware's expected
    /// values from.
    /// </summary>
    public class HardwareReader
    {
        /// <summary>
        /// Where the PowerScanner program writes its measurement file of each device.
        /// </summary>
        public static string PowerScannerMeasurementsFolder { get; set; } = @"C:\Programs\PowerScanner-T4\MeasurementFiles";

        private readonly ServicesProvider servicesProvider;

        public HardwareReader(ServicesProvider servicesProvider)
        {
            this.servicesProvider = servicesProvider;
        }

        /// <summary>
        /// Copies the device's PowerScanner measurements over the server's copy, which a
        /// reference-only power meter reads the expected output power from once the server restarts.
        /// False when there is no measurement file or the device is not hosted on this computer.
        /// </summary>
        public Task<bool> ReloadPowerScannerDataAsync()
        {
            string serialNumber = servicesProvider.SerialNumber;
            return Task.Run(() =>
            {
                var measurements = Path.Combine(PowerScannerMeasurementsFolder, serialNumber + "_powerMeasurements.json");
                var energyFolder = Path.Combine(SelfHostedServer.SelfHostedServerFolder, serialNumber, SelfHostedServer.ConfigurationFolderName, "Measured Data", "Energy");
                if (!File.Exists(measurements) || !Directory.Exists(Path.Combine(SelfHostedServer.SelfHostedServerFolder, serialNumber)))
                    return false;
                Directory.CreateDirectory(energyFolder);
                File.Copy(measurements, Path.Combine(energyFolder, Path.GetFileName(measurements)), true);
                return true;
            });
        }
    }
}
