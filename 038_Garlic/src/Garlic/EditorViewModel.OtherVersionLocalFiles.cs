/*
 * Handles the editor's local-file and sensing-configuration actions: importing PowerScanner
 * measurement files for the current SerialNumber, adding, exporting and deleting optical and
 * separation devices, and loading or saving whole configurations. Most actions follow one pattern:
 * a file or confirmation dialog gathers the user's choice, then the work goes to
 * OpticalConfManipulator or to a ServicesProvider configuration service, and ShowDialogProvider
 * reports errors or results. Whole configurations loaded from disk are serialized to JSON and sent
 * as UTF-8 streams through the private upload helpers. The sensing configuration is sent the same
 * way, and SensingConfigHasModifications tracks whether that upload succeeded. Dispose cancels
 * pending work and releases the objects gathered in StuffToDispose.
 */
using Mint;
using Mint.LaserCommunication;
using Mint.OpticalMotor;
using Mint.OpticalSystem;
using Mint.RestServices;
using Mint.Sensing;
using Newtonsoft.Json;
using PostSharp.Patterns.Xaml;
using SimpleMvvmToolkit;
using SolutionAPI.RestServicesModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Garlic
{
	public partial class EditorViewModel : INotifyable, IDisposable, IEditorViewModel
	{
		#region Sensing config

		/// <summary>
		/// Picks a PowerScanner measurement file and copies it into the local self-hosted server
		/// folder for this SerialNumber. If the default file exists, the user is offered that file
		/// first. If the user declines, or no such file exists, a file dialog is shown instead.
		/// </summary>
		private async Task _SetPowerScannerData()
		{
			// For SerialNumber "42" this resolves to
			// C:\Programs\PowerScanner-T4\MeasurementFiles\42_powerMeasurements.json.
			var pathInConventionalLocation = Path.Combine("C:\\Programs\\PowerScanner-T4\\MeasurementFiles", SerialNumber + "_powerMeasurements.json");

			string filePath = "";

			if (File.Exists(pathInConventionalLocation))
			{
				if (await ShowDialogProvider.AskForConfirmationAsync("Use PowerScanner file from C:\\Programs\\PowerScanner-T4\\ for this device?"))
				{
					filePath = pathInConventionalLocation;
				}
			}

			// An empty filePath here means the default file was missing or the user declined it.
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

			PowerScanner.src.MeasurementData.AllInteractionsPowerData measurementData;
			// ToLowerInvariant lets ".PNG" take the image branch too. PNG files carry the data as
			// an embedded chunk under the given tag, not as plain JSON text.
			if (Path.GetExtension(filePath).ToLowerInvariant() == ".png")
			{
				measurementData = FileChunk.FileChunkHelper.TryDeserializeChunkFromFile<PowerScanner.src.MeasurementData.AllInteractionsPowerData>(filePath, "psPD");
			}
			else
			{
				measurementData = await GlobalStuff.DeserializeObjectShowUserErrorAsync<PowerScanner.src.MeasurementData.AllInteractionsPowerData>(File.ReadAllText(filePath));

				// The JSON helper handles its own user message, so a null result here just returns
				// without the generic error below.
				if (measurementData == null)
				{
					return;
				}
			}

			// Reached with null only from the PNG branch, when no readable chunk was found.
			if (measurementData == null)
			{
				await ShowDialogProvider.ShowErrorAsync("Failed to read PowerScanner data from file " + filePath);
				return;
			}

			// Destination folder on this PC, built from SerialNumber. If the folder is missing,
			// the import stops with an error and nothing is copied.
			var targetLocalPath = "C:\\Programs\\WinTopas4\\Resources\\SelfHostedServer\\" + SerialNumber + "\\Configuration\\Measured Data\\Energy";
			if (!Directory.Exists(targetLocalPath))
			{
				await ShowDialogProvider.ShowErrorAsync("Can't import PowerScanner data to remote PC. Coming soon. Add  it manualy for now.");
				return;
			}

			// Overwrites any existing file of the same name in the target folder.
			File.Copy(filePath, Path.Combine(targetLocalPath, Path.GetFileName(filePath)), true);

			// The count includes the file just copied, so any other file already in the folder
			// triggers the warning.
			if (Directory.EnumerateFiles(targetLocalPath).Count() > 1)
			{
				await ShowDialogProvider.ShowInformationAsync("Found multiple PowerScanner reference files in " + targetLocalPath + ". Make sure you know what you are doing.");
			}
		}

		/// <summary>
		/// PostSharp's [Command] binds this property to the DeletePowerMeter method by naming
		/// convention.
		/// </summary>
		[Command]
		public ICommand DeletePowerMeterCommand { get; private set; }

		[Command]
		public ICommand DeletePowerFeedbackCommand { get; private set; }

		[Command]
		public ICommand DeleteAmbientSensorCommand { get; private set; }

		/// <summary>
		/// The as-cast makes null or wrongly typed arguments a silent no-op. Otherwise the meter is
		/// removed from SensingConfiguration.Meters.
		/// </summary>
		public void DeletePowerMeter(object _meter)
		{
			var toDel = _meter as PowerMeterConfiguration;
			if (toDel == null)
			{
				return;
			}

			SensingConfiguration.Meters.Remove(toDel);
		}

		public void DeletePowerFeedback(object _feedback)
		{
			var toDel = _feedback as PowerFeedbackConfiguration;
			if (toDel == null)
			{
				return;
			}

			SensingConfiguration.PowerFeedbacks.Remove(toDel);
		}

		public void DeleteAmbientSensor(object _sensor)
		{
			var toDel = _sensor as AmbientSensorConfiguration;
			if (toDel == null)
			{
				return;
			}

			SensingConfiguration.AmbientSensors.Remove(toDel);
		}

		#endregion Sensing config

		#region Optical System config

		[Command]
		public ICommand CreateNewEmptyInteractionCommand { get; private set; }

		/// <summary>
		/// Passes straight through to OpticalConfManipulator. The new interaction is created under
		/// the given parent device.
		/// </summary>
		public void CreateNewEmptyInteraction(OpticalDevice parentOpticalDevice)
		{
			OpticalConfManipulator.CreateNewEmptyInteraction(parentOpticalDevice);
		}

		/// <summary>
		/// ExecuteMethod is set explicitly because the handler's name has an Async suffix and
		/// doesn't match the property name.
		/// </summary>
		[Command(ExecuteMethod = nameof(AddNewInteractionsFromLocalFilesAsync))]
		public ICommand AddNewInteractionsFromLocalFilesCommand { get; private set; }

		/// <summary>
		/// Reads every selected .yam file as text and hands all of the texts to AddNewInteractions
		/// in a single call.
		/// </summary>
		public async void AddNewInteractionsFromLocalFilesAsync()
		{
			var dialog = new Microsoft.Win32.OpenFileDialog()
			{
				Title = "Select interaction file(s)",
				Filter = "YAM files|*.yam",
				Multiselect = true,
				CheckFileExists = true
			};
			// ShowDialog returns bool?, so only an explicit false returns here.
			if (dialog.ShowDialog() == false)
			{
				return;
			}

			try
			{
				var contents = dialog.FileNames.Select(_file => File.ReadAllText(_file)).ToArray();
				OpticalConfManipulator.AddNewInteractions(contents);
				return;
			}
			catch (Exception e)
			{

				// The file list is joined one name per line. For a.yam and b.yam it becomes
				// "a.yam\nb.yam\n", followed by the exception message.
				await ShowDialogProvider.ShowErrorAsync("Can't load OpticalDevices from files:\n\n" + dialog.FileNames.Select(_f => _f + "\n").Aggregate((_0, _1) => _0 + _1) + "\n\n" + e.Message);
				return;
			}
		}

		#region delete

		[Command(ExecuteMethod = nameof(DeleteOpticalDeviceAsync))]
		public ICommand DeleteOpticalDeviceCommand { get; private set; }

		/// <summary>
		/// Nothing is removed unless the user confirms. The argument is cast with as, so a
		/// non-OpticalDevice reaches DeleteOpticalDevice as null.
		/// </summary>
		public async void DeleteOpticalDeviceAsync(object device)
		{
			var yesOrNoAnswer = await ShowDialogProvider.AskForConfirmationAsync("Are you sure to delete this optical device? It will be permanently lost if you don't export it as a local file.");
			if (yesOrNoAnswer)
			{
				OpticalConfManipulator.DeleteOpticalDevice(device as OpticalDevice);
			}
		}

		[Command(ExecuteMethod = nameof(AddNewOpticalDevicesFromLocalFilesAsync))]
		public ICommand AddNewOpticalDevicesFromLocalFilesCommand { get; private set; }

		/// <summary>
		/// Loads .yodn device files as text and adds them as instances. The false argument selects
		/// the link-only mode noted inline.
		/// </summary>
		public async void AddNewOpticalDevicesFromLocalFilesAsync()
		{
			var dialog = new Microsoft.Win32.OpenFileDialog()
			{
				Title = "Select optical device file(s)",
				Filter = "Optical device YAML files|*.yodn",
				Multiselect = true,
				CheckFileExists = true
			};
			if (dialog.ShowDialog() == false)
			{
				return;
			}

			try
			{
				var contents = dialog.FileNames.Select(_file => File.ReadAllText(_file)).ToArray();
				OpticalConfManipulator.LoadOpticalDeviceInstances(contents, false); // false: add link only
				return;
			}
			catch (Exception e)
			{
				await ShowDialogProvider.ShowErrorAsync("Can't load OpticalDevices from files:\n\n" + dialog.FileNames.Select(_f => _f + "\n").Aggregate((_0, _1) => _0 + _1) + "\n\n" + e.Message);
				return;
			}
		}

		[Command]
		public ICommand AddNewOpticalDevicesFromLocalTopas3FilesCommand { get; private set; }

		/// <summary>
		/// Bound by name convention because the property is this method's name plus Command. The
		/// XML paths go directly to ImportConfigurationsFromXml without being read here first.
		/// </summary>
		public async void AddNewOpticalDevicesFromLocalTopas3Files()
		{
			var dialog = new Microsoft.Win32.OpenFileDialog()
			{
				Title = "Select Topas3 XML optical device file(s)",
				Filter = "XML file|*.xml",
				Multiselect = true,
				CheckFileExists = true
			};
			if (dialog.ShowDialog() == false)
			{
				return;
			}

			try
			{
				OpticalConfManipulator.ImportConfigurationsFromXml(dialog.FileNames);
				return;
			}
			catch (Exception e)
			{
				await ShowDialogProvider.ShowErrorAsync("Can't load Topas 3 OpticalDevice from files:\n\n" + dialog.FileNames.Select(_f => _f + "\n").Aggregate((_0, _1) => _0 + _1) + "\n\n" + e.Message);
				return;
			}
		}

		[Command(ExecuteMethod = nameof(ExportOpticalDeviceToLocalFileAsync))]
		public ICommand ExportOpticalDeviceToLocalFileCommand { get; private set; }

		/// <summary>
		/// The confirmation text uses the instance name of whichever type the device is. After
		/// confirmation, an OpticalDevice is detached, and any other device's plain configuration
		/// is fetched by name.
		/// </summary>
		public async void ExportOpticalDeviceToLocalFileAsync(object device)
		{
			bool answer = await ShowDialogProvider.AskYesNo(device is SeparationDevice ? $"Optical device {(device as SeparationDevice).SeparationDeviceInstanceName} will be exported to file and detached from current system configuration.\nYou can then load it again with the 'Add optical devices...' feature." :
																						 $"Optical device {(device as OpticalDevice).OpticalDeviceInstanceName} will be exported to file and detached from current system configuration.\nYou can then load it again with the 'Add optical devices...' feature.");

			if (answer != true)
			{
				return;
			}

			string contentName = "";
			string content = "";
			if (device is OpticalDevice)
			{
				OpticalConfManipulator.DetachConfiguration(device as OpticalDevice); // this will dispose all the unsaved device thus saving time in export
			}
			else
			{
				content = await OpticalConfManipulator.GetNewPlainConfigurationAsync(device as SeparationDevice);
				contentName = (device as SeparationDevice).SeparationDeviceInstanceName;
			}

			return;
		}

		[Command(ExecuteMethod = nameof(ExportSeparationDeviceToLocalFileAsync))]
		public ICommand ExportSeparationDeviceToLocalFileCommand { get; private set; }

		/// <summary>
		/// Follows the same flow as the optical export. For a device that is not a SeparationDevice
		/// the prompt text is empty, but the same yes/no answer still decides whether to go on.
		/// </summary>
		public async void ExportSeparationDeviceToLocalFileAsync(object device)
		{
			bool answer = await ShowDialogProvider.AskYesNo(device is SeparationDevice ? $"Separation device {(device as SeparationDevice).SeparationDeviceInstanceName} will be exported to file and detached from current system configuration.\nYou can then load it again with the 'Add separation devices...' feature." :
				"");

			if (answer != true)
			{
				return;
			}

			string contentName = "";
			string content = "";
			if (device is OpticalDevice)
			{
				OpticalConfManipulator.DetachConfiguration(device as OpticalDevice); // this will dispose all the unsaved device thus saving time in export
			}
			else
			{
				content = await OpticalConfManipulator.GetNewPlainConfigurationAsync(device as SeparationDevice);
				contentName = (device as SeparationDevice).SeparationDeviceInstanceName;
			}

			return;
		}

		[Command(ExecuteMethod = nameof(DeleteSeparationDeviceAsync))]
		public ICommand DeleteSeparationDeviceCommand { get; private set; }

		/// <summary>
		/// Needs the same confirmation as optical deletion. The argument is cast to
		/// SeparationDevice before DeleteSeparationDevice is called.
		/// </summary>
		public async void DeleteSeparationDeviceAsync(object device)
		{
			var yesOrNoAnswer = await ShowDialogProvider.AskForConfirmationAsync("Are you sure to delete this optical device? It will be permanently lost if you don't export it as a local file.");
			if (yesOrNoAnswer)
			{
				OpticalConfManipulator.DeleteSeparationDevice(device as SeparationDevice);
			}
		}
		#endregion delete

		[Command(ExecuteMethod = nameof(LoadWholeOpticalConfigurationFromLocalFilesAsync))]
		public ICommand LoadWholeOpticalConfigurationFromLocalFilesCommand { get; private set; }

		/// <summary>
		/// Uploads each selected file as an optical configuration. Files in the .yodc JSON layout
		/// are uploaded right away, and the rest are collected and converted from XML after the
		/// loop.
		/// </summary>
		public async void LoadWholeOpticalConfigurationFromLocalFilesAsync()
		{
			var dialog = new Microsoft.Win32.OpenFileDialog()
			{
				Title = "Select or multi-select configuration file(s) to load:",
				Filter = "Configuration files|*.yodc",
				Multiselect = true,
				CheckFileExists = true
			};

			if (dialog.ShowDialog() == false)
			{
				return;
			}

			// Guards against an empty selection even after the dialog was not cancelled.
			if (dialog.FileNames == null || dialog.FileNames.Length == 0)
			{
				return;
			}

			var filesToConvert = new List<string>();

			foreach (var file in dialog.FileNames)
			{
				try
				{
					// First pass reads the file as an untyped object, only to check its top-level
					// keys.
					var asAny = await GlobalStuff.DeserializeObjectShowUserErrorAsync<dynamic>(File.ReadAllText(file));

					// A file whose root has the OpticalDeviceInstancesYamls key counts as .yodc. A
					// null result or a non-dictionary root throws here and lands in the catch,
					// which stops the whole load.
					var isYodc = ((System.Collections.Generic.Dictionary<string, dynamic>)asAny).ContainsKey("OpticalDeviceInstancesYamls");

					if (!isYodc)
					{
						filesToConvert.Add(file);
						continue;
					}

					// The file is read again, now into the typed configuration.
					var configuration = await GlobalStuff.DeserializeObjectShowUserErrorAsync<OpticalDevicesConfiguration>(File.ReadAllText(file));


					if (configuration == null)
					{
						await ShowDialogProvider.ShowErrorAsync("Cant load file " + file);
						return;
					}

					// Uploads happen file by file. If a later file fails and the method returns,
					// uploads of earlier files stay on the device.
					await UploadOpticalDeviceConfiguration(configuration);
				}
				catch (Exception e)
				{
					await ShowDialogProvider.ShowErrorAsync("Can't read file " + file + ":\n\n" + e.Message);
					return;
				}
			}
			if (filesToConvert.Count > 0)
			{
				// Every non-.yodc file is sent to the XML importer in one batch, and each
				// configuration it returns is uploaded separately.
				var newConfigurations = OpticalConfManipulator.ImportConfigurationsFromXml(filesToConvert);

				foreach (var conf in newConfigurations)
				{
					await UploadOpticalDeviceConfiguration(conf);
				}
			}
		}

		/// <summary>
		/// Serializes the configuration to JSON, wraps it in a UTF-8 stream and adds it as a new
		/// configuration through the service. It does not activate it; the message tells the user
		/// to switch configurations manually.
		/// </summary>
		private async Task UploadOpticalDeviceConfiguration(OpticalDevicesConfiguration conf)
		{
			var json = JsonConvert.SerializeObject(conf);

			var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
			this.ServicesProvider.OpticalConfigurationService.AddNewConfiguration(stream);

			await ShowDialogProvider.ShowInformationAsync("Imported optical configuration has been uploaded to the device. Use change optical configuration function to activate it. Name: " + conf.Name + ".");
		}

		[Command(ExecuteMethod = nameof(LoadWholeSeparationConfigurationFromLocalFilesAsync))]
		public ICommand LoadWholeSeparationConfigurationFromLocalFilesCommand { get; private set; }

		/// <summary>
		/// Processes the files in selection order. The first unreadable or null configuration shows
		/// an error and stops the loop, and files already uploaded stay uploaded.
		/// </summary>
		public async void LoadWholeSeparationConfigurationFromLocalFilesAsync()
		{
			var dialog = new Microsoft.Win32.OpenFileDialog()
			{
				Title = "Select configuration file to load:",
				Filter = "Configuration files|*.ysc",
				Multiselect = true,
				CheckFileExists = true
			};
			if (dialog.ShowDialog() == false)
			{
				return;
			}

			for (int i = 0; i < dialog.FileNames.Length; i++)
			{
				var file = dialog.FileNames[i];

				SeparationDevicesConfiguration configuration;
				try
				{
					configuration = await GlobalStuff.DeserializeObjectShowUserErrorAsync<SeparationDevicesConfiguration>(File.ReadAllText(file));
				}
				catch (Exception e)
				{
					await ShowDialogProvider.ShowErrorAsync("Can't read file " + file + ":\n\n" + e.Message);
					return;
				}

				if (configuration == null)
				{
					await ShowDialogProvider.ShowErrorAsync("Cant load file " + file);
					return;
				}

				await UploadSeparationDeviceConfiguration(configuration);
			}
		}

		/// <summary>
		/// Mirrors UploadOpticalDeviceConfiguration but goes through
		/// SeparationConfigurationService.
		/// </summary>
		private async Task UploadSeparationDeviceConfiguration(SeparationDevicesConfiguration conf)
		{
			var json = JsonConvert.SerializeObject(conf);

			var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
			this.ServicesProvider.SeparationConfigurationService.AddNewConfiguration(stream);

			await ShowDialogProvider.ShowInformationAsync("Imported separation configuration has been uploaded to the device. Use change separation configuration function to activate it. Name: " + conf.Name + ".");
		}

		[Command(ExecuteMethod = nameof(SaveWholeOpticalConfigurationToLocalFilesAsync))]
		public ICommand ExportWholeOpticalConfigurationToLocalFilesCommand { get; private set; }

		/// <summary>
		/// Writes every optical device in the current configuration, together with the
		/// configuration name and the grid data, to one file.
		/// </summary>
		public async void SaveWholeOpticalConfigurationToLocalFilesAsync()
		{
			var ofd = new Microsoft.Win32.SaveFileDialog
			{
				Title = "Save current Optical configuration to file",
				Filter = "Optical configuration file formats|*.yodc;*.xconfig|YODC - includes all devices (.yodc)|*.yodc|Old YAML - includes only movable devices (.xconfig)|*.xconfig",
				CheckPathExists = true,
				OverwritePrompt = true,
			};

			if (ofd.ShowDialog() != true)
			{
				return;
			}

			var filename = ofd.FileName;

			string ext = ".xconfig";
			// FilterIndex is 1-based. Index 1, the combined filter, and index 2, the YODC filter,
			// select .yodc; every other index appends .xconfig.
			if (ofd.FilterIndex == 1 || ofd.FilterIndex == 2)
			{
				ext = ".yodc";
			}

			try
			{
				// The format choice only changes the appended extension. The same SaveXML call
				// writes both .yodc and .xconfig.
				XMLPersistence.SaveXML(OpticalConfManipulator.GetCurrentConfigurationName(), OpticalConfManipulator.GetAllOpticalDevices(), filename + ext, OpticalConfManipulator.GetDataGridXXX());
			}
			catch (Exception e)
			{
				await ShowDialogProvider.ShowErrorAsync("Fail to save YODC to file" + filename + ext + "\nError: " + e.Message);

			}
		}

		[Command(ExecuteMethod = nameof(ExportWholeSeparationConfigurationToLocalFilesAsync))]
		public ICommand ExportWholeSeparationConfigurationToLocalFilesCommand { get; private set; }

		/// <summary>
		/// Fetches the current separation configuration and writes it as indented JSON. Any
		/// existing file is replaced, after the dialog's overwrite prompt.
		/// </summary>
		public async void ExportWholeSeparationConfigurationToLocalFilesAsync()
		{
			var ofd = new Microsoft.Win32.SaveFileDialog
			{
				Title = "Save current separation configuration to file",
				Filter = "Configuration files|*.ysc",
				CheckPathExists = true,
				OverwritePrompt = true,
			};

			if (ofd.ShowDialog() != true)
			{
				return;
			}

			var filename = ofd.FileName;

			try
			{
				var configurations = await OpticalConfManipulator.GetCurrentSeparationConfigurationAsync();
				File.WriteAllText(filename, JsonConvert.SerializeObject(configurations, Formatting.Indented));
			}
			catch (Exception e)
			{
				await ShowDialogProvider.ShowErrorAsync("Fail to save separation configuration to file" + filename + ":\n" + e.Message);

			}
		}

		[Command(ExecuteMethod = nameof(AddNewSeparationDevicesFromLocalFilesAsync))]
		public ICommand AddNewSeparationDevicesFromLocalFilesCommand { get; private set; }

		/// <summary>
		/// Same flow as the .yodn import but for .ysdc separation device files, again in link-only
		/// mode.
		/// </summary>
		public async void AddNewSeparationDevicesFromLocalFilesAsync()
		{
			var dialog = new Microsoft.Win32.OpenFileDialog()
			{
				Title = "Select separation device file(s)",
				Filter = "Separation device files|*.ysdc",
				Multiselect = true,
				CheckFileExists = true
			};
			if (dialog.ShowDialog() == false)
			{
				return;
			}

			try
			{
				var contents = dialog.FileNames.Select(_file => File.ReadAllText(_file)).ToArray();
				OpticalConfManipulator.LoadSeparationDeviceInstances(contents, false); // false: add link only
				return;
			}
			catch (Exception e)
			{
				await ShowDialogProvider.ShowErrorAsync("Can't load OpticalDevices from files:\n\n" + dialog.FileNames.Select(_f => _f + "\n").Aggregate((_0, _1) => _0 + _1) + "\n\n" + e.Message);
				return;
			}
		}

		#endregion Optical System config

		#region IDisposable Support
		/// <summary>
		/// disposedValue makes repeated calls do nothing. Only a disposing call cancels pending
		/// work, unhooks the OutputControlVM handler, and disposes and clears every entry in
		/// StuffToDispose.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					// Cancellation is signalled before the owned objects are disposed.
					cancellationSource?.Cancel();

					OutputControlVM.PropertyChanged -= OutputControlVM_PropertyChanged;

					StuffToDispose.ForEach(_x => _x.Dispose());
					// Clearing the list drops references to objects that are already disposed.
					StuffToDispose.Clear();
				}

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
		#endregion IDisposable Support

		[Obsolete("not really obsolete, logging only")]
		public void UpdateSensingCalibration()
		{
		}

		/// <summary>
		/// Sends the whole SensingConfiguration as JSON to overwrite the active sensing
		/// configuration on the device. It returns true on success and false if the service call
		/// throws.
		/// </summary>
		private async Task<bool> UploadSensingDevicesAsync()
		{
			// With ConfigureAwait(false), the rest of the method continues without the captured
			// context, so the synchronous service call does not run on the caller's thread.
			await Task.Delay(1).ConfigureAwait(false); // release the calling thread

			var serializedResponseAsString = JsonConvert.SerializeObject(this.SensingConfiguration);

			var stream = new MemoryStream(Encoding.UTF8.GetBytes(serializedResponseAsString));
			try
			{
				// The flag is cleared before the upload. If the upload throws, it is set again
				// and the method returns false.
				SensingConfigHasModifications = false;
				// The value returned by the service is stored in LastHashForSensingConfiguration.
				LastHashForSensingConfiguration = this.ServicesProvider.SensingConfigurationService.OverwriteActiveConfiguration(stream);
				UpdateSensingCalibration();
				return true;
			}
			catch
			{
				// Restoring the flag keeps the local changes marked as unsent.
				SensingConfigHasModifications = true;
				Trace.WriteLine("Failed uploading separation devices");
				return false;
			}
		}

		[Obsolete("not really obsolete, logging only")]
		public void UpdateOpticalCalibration()
		{
		}
	}
}
