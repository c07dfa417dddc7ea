/*
 * Serializes the current optical or separation configuration to indented JSON and hands the text
 * to a save-file helper, and passes a single device to the matching manipulator for export.
 * Suggested file names join the service serial number and the configuration name with an
 * underscore.
 */
namespace Garlic;

using Mint.OpticalSystem;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

public partial class EditorViewModel
{
	public async Task ExportOpticalConfigurationToLocalFile()
	{
		var text = JsonConvert.SerializeObject(OpticalConfiguration, Formatting.Indented);

		await GlobalStuff.SaveSomethingToFileAsync(
			 GlobalStuff.OpticalDevicesConfigurationFilter,
			 $"{ServicesProvider.SerialNumber}_{OpticalConfiguration.Name}{GlobalStuff.OpticalDeviceConfigurationExtension}",
			 text);
	}

	/// <summary>
	/// The parameter is object so any bound item can be passed; anything that is not an
	/// OpticalDevice is ignored silently.
	/// </summary>
	public async void ExportOpticalDeviceToLocalFileAsync(object device)
	{
		if (device is OpticalDevice opticalDevice)
		{
			await OpticalConfManipulator.ExportOpticalDeviceToLocalFileAsync(opticalDevice);
		}
	}

	public async void ExportSeparationConfigurationToLocalFile()
	{
		var text = JsonConvert.SerializeObject(SeparationConfiguration, Formatting.Indented);

		// With serial number "A1" and name "Main" the suggested name becomes
		// "A1_Main.separationDevicesConfiguration".
		await GlobalStuff.SaveSomethingToFileAsync(
			// Filter
			"SeparationDevicesConfiguration|*.separationDevicesConfiguration",
			// Path
			$"{ServicesProvider.SerialNumber}_{SeparationConfiguration.Name}.separationDevicesConfiguration",
			text);
	}

	public async void ExportSeparationDeviceToLocalFileAsync(object device)
	{
		if (device is SeparationDevice separationDevice)
		{
			await SeparationConfManipulator.ExportSeparationDeviceToLocalFileAsync(separationDevice);
		}
	}
}
