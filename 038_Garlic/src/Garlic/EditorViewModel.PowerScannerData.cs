/*
 * Lets the user pick a PowerScanner measurement file for this device, by serial number, and copies
 * it into the device's folder on the self-hosted server. The conventional file in HardwareReader's
 * measurements folder is offered first, and a file dialog is the fallback. A PNG must carry the
 * data in a "psPD" chunk, while a JSON file must deserialize to a JObject. The copy is made only
 * if the target folder already exists locally.
 */
using FileChunk;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Garlic
{
	public partial class EditorViewModel
    {
        /// <summary>
        /// Copies a PowerScanner measurement file of this device into its self-hosted server's
        /// folder, after checking that the file holds measurement data.
        /// </summary>
        public async Task _SetPowerScannerData()
        {
            // The conventional name is the serial number followed by "_powerMeasurements.json".
            var pathInConventionalLocation = Path.Combine(HardwareReader.PowerScannerMeasurementsFolder, SerialNumber + "_powerMeasurements.json");

            string filePath = "";

            if (File.Exists(pathInConventionalLocation))
            {
                if (await ShowDialogProvider.AskForConfirmationAsync("Use PowerScanner file from " + HardwareReader.PowerScannerMeasurementsFolder + " for this device?"))
                {
                    filePath = pathInConventionalLocation;
                }
            }

            // An empty path here means the conventional file is missing or the user declined it,
            // so a file dialog is opened.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                var ofd = new Microsoft.Win32.OpenFileDialog
                { Filter = "PowerMeasurements|*_powerMeasurements.json;*.png", Multiselect = false, CheckPathExists = true };

                if (ofd.ShowDialog() != true)
                {

                    return;
                }

                var filename = ofd.FileName;

                if (filename == null || !File.Exists(filename))
                {

                    return;
                }

                filePath = filename;
            }

            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            JObject measurementData;
            // A PNG holds the data as a "psPD" chunk; a null result from the chunk reader is
            // reported below.
            if (Path.GetExtension(filePath).ToLowerInvariant() == ".png")
            {
                measurementData = FileChunkHelper.TryDeserializeChunkFromFile<JObject>(filePath, "psPD");
            }
            else
            {
                measurementData = await GlobalStuff.DeserializeObjectShowUserErrorAsync<JObject>(File.ReadAllText(filePath));

                // The helper already showed the JSON error, so the method returns without a second
                // message.
                if (measurementData == null)
                {
                    return;
                }
            }

            if (measurementData == null)
            {
                await ShowDialogProvider.ShowErrorAsync("Failed to read PowerScanner data from file " + filePath);
                return;
            }

            var targetLocalPath = Path.Combine(SelfHostedServer.SelfHostedServerFolder, SerialNumber, SelfHostedServer.ConfigurationFolderName, "Measured Data", "Energy");
            // The folder is only looked up on this PC; if it is missing, nothing is copied.
            if (!Directory.Exists(targetLocalPath))
            {
                await ShowDialogProvider.ShowErrorAsync("Can't import PowerScanner data to remote PC. Coming soon. Add  it manualy for now.");
                return;
            }

            // The file keeps its own name and overwrites a file of the same name.
            File.Copy(filePath, Path.Combine(targetLocalPath, Path.GetFileName(filePath)), true);

            // Files with other names are not removed, so earlier imports stay beside the new one
            // and trigger this warning.
            if (Directory.EnumerateFiles(targetLocalPath).Count() > 1)
            {
                await ShowDialogProvider.ShowInformationAsync("Found multiple PowerScanner reference files in " + targetLocalPath + ". Make sure you know what you are doing.");
            }
        }

        private async void _StartSetPowerScannerData()
        {
            await _SetPowerScannerData();
        }
    }
}
