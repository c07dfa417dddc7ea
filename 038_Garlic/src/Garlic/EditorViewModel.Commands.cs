/*
 * Backs the editor's buttons with commands for the optical, separation and sensing configurations.
 * Each ICommand property is tied by its PostSharp [Command] attribute to a handler method, the
 * named ExecuteMethod where one is given. Handlers either edit the in-memory SensingConfiguration
 * or OpticalConfiguration directly, pass the work to the optical or separation configuration
 * manipulators, or call the configuration services in ServicesProvider. Whole configurations
 * imported from disk are serialized to JSON again and added on the server without being activated,
 * while clones are made on the server and become the active configuration. Most async void
 * handlers catch their own exceptions and show them in a dialog, since nothing awaits them.
 */
using Microsoft.Win32;
using Mint.OpticalSystem;
using Mint.Sensing;
using Newtonsoft.Json;
using PostSharp.Patterns.Xaml;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Garlic
{
	public partial class EditorViewModel
	{
		/// <summary>
		/// Commands whose attribute names no ExecuteMethod are matched to their handler by
		/// PostSharp's naming convention, as this one is to ClearRequiredPumpConfiguration below.
		/// </summary>
		[Command]
		public ICommand ClearRequiredPumpConfigurationCommand
		{
			get => GetClearRequiredPumpConfigurationCommand();
			private set => SetClearRequiredPumpConfigurationCommand(value);
		}

		[Command(ExecuteMethod = nameof(_SelectAndUpdateFromLocalOpticalConfiguration))]
		public ICommand LetUserSelectOpticalConfigurationCommand
		{
			get => GetLetUserSelectOpticalConfigurationCommand();
			private set => SetLetUserSelectOpticalConfigurationCommand(value);
		}

		[Command]
		public ICommand CloneCurrentOpticalConfigurationCommand
		{
			get => GetCloneCurrentOpticalConfigurationCommand();
			private set => SetCloneCurrentOpticalConfigurationCommand(value);
		}

		[Command]
		public ICommand DeleteCurrentOpticalConfigurationCommand
		{
			get => GetDeleteCurrentOpticalConfigurationCommand();
			private set => SetDeleteCurrentOpticalConfigurationCommand(value);
		}

		[Command]
		public ICommand CloneCurrentSeparationConfigurationCommand
		{
			get => GetCloneCurrentSeparationConfigurationCommand();
			private set => SetCloneCurrentSeparationConfigurationCommand(value);
		}

		[Command]
		public ICommand DeleteCurrentSeparationConfigurationCommand
		{
			get => GetDeleteCurrentSeparationConfigurationCommand();
			private set => SetDeleteCurrentSeparationConfigurationCommand(value);
		}

		[Command(ExecuteMethod = nameof(_SelectAndUpdateFromLocalSeparationConfiguration))]
		public ICommand LetUserSelectSeparationConfigurationCommand
		{
			get => GetLetUserSelectSeparationConfigurationCommand();
			private set => SetLetUserSelectSeparationConfigurationCommand(value);
		}

		[Command]
		public ICommand ReloadAvailableImagesFromServerCommand
		{
			get => GetReloadAvailableImagesFromServerCommand();
			private set => SetReloadAvailableImagesFromServerCommand(value);
		}

		[Command]
		public ICommand GenerateIdlerFromSignalCommand
		{
			get => GetGenerateIdlerFromSignalCommand();
			private set => SetGenerateIdlerFromSignalCommand(value);
		}

		/// <summary>
		/// The command parameter is passed to GenerateIdlerFromSignal as the signal Interaction, so
		/// the view must bind one.
		/// </summary>
		[Command(ExecuteMethod = nameof(GenerateIdlerFromSignal))]
		public ICommand GenerateIdlerFromSignalExplicitCurvesCommand
		{
			get => GetGenerateIdlerFromSignalExplicitCurvesCommand();
			private set => SetGenerateIdlerFromSignalExplicitCurvesCommand(value);
		}

		[Command]
		public ICommand AddNewEmptySeparationDeviceCommand
		{
			get => GetAddNewEmptySeparationDeviceCommand();
			private set => SetAddNewEmptySeparationDeviceCommand(value);
		}

		[Command(ExecuteMethod = nameof(ImportAnythingOptical))]
		public ICommand ImportAnythingOpticalFromFilesCommand
		{
			get => GetImportAnythingOpticalFromFilesCommand();
			private set => SetImportAnythingOpticalFromFilesCommand(value);
		}

		[Command(ExecuteMethod = nameof(ImportAnythingSeparation))]
		public ICommand ImportAnythingSeparationFromFilesCommand
		{
			get => GetImportAnythingSeparationFromFilesCommand();
			private set => SetImportAnythingSeparationFromFilesCommand(value);
		}

		[Command]
		public ICommand CreateNewPowerMeterCommand
		{
			get => GetCreateNewPowerMeterCommand();
			private set => SetCreateNewPowerMeterCommand(value);
		}

		[Command(ExecuteMethod = nameof(AddReferenceOnlyPowerMeter))]
		public ICommand CreateNewReferenceOnlyPowerMeterCommand
		{
			get => GetCreateNewReferenceOnlyPowerMeterCommand();
			private set => SetCreateNewReferenceOnlyPowerMeterCommand(value);
		}

		/// <summary>
		/// Goes through an async void wrapper because _SetPowerScannerData returns a Task.
		/// </summary>
		[Command(ExecuteMethod = nameof(_StartSetPowerScannerData))]
		public ICommand SetPowerScannerDataCommand
		{
			get => GetSetPowerScannerDataCommand();
			private set => SetSetPowerScannerDataCommand(value);
		}

		[Command]
		public ICommand CreateNewPowerFeedbackCommand
		{
			get => GetCreateNewPowerFeedbackCommand();
			private set => SetCreateNewPowerFeedbackCommand(value);
		}

		[Command]
		public ICommand CreateNewAmbientSensorCommand
		{
			get => GetCreateNewAmbientSensorCommand();
			private set => SetCreateNewAmbientSensorCommand(value);
		}

		[Command]
		public ICommand DeletePowerMeterCommand
		{
			get => GetDeletePowerMeterCommand();
			private set => SetDeletePowerMeterCommand(value);
		}

		[Command]
		public ICommand DeletePowerFeedbackCommand
		{
			get => GetDeletePowerFeedbackCommand();
			private set => SetDeletePowerFeedbackCommand(value);
		}

		[Command]
		public ICommand DeleteAmbientSensorCommand
		{
			get => GetDeleteAmbientSensorCommand();
			private set => SetDeleteAmbientSensorCommand(value);
		}

		[Command]
		public ICommand CreateNewEmptyInteractionCommand
		{
			get => GetCreateNewEmptyInteractionCommand();
			private set => SetCreateNewEmptyInteractionCommand(value);
		}

		[Command(ExecuteMethod = nameof(AddNewInteractionsFromLocalFilesAsync))]
		public ICommand AddNewInteractionsFromLocalFilesCommand
		{
			get => GetAddNewInteractionsFromLocalFilesCommand();
			private set => SetAddNewInteractionsFromLocalFilesCommand(value);
		}

		[Command]
		public ICommand DeleteOpticalDeviceCommand
		{
			get => GetDeleteOpticalDeviceCommand();
			private set => SetDeleteOpticalDeviceCommand(value);
		}

		[Command(ExecuteMethod = nameof(AddNewOpticalDevicesFromLocalFilesAsync))]
		public ICommand AddNewOpticalDevicesFromLocalFilesCommand
		{
			get => GetAddNewOpticalDevicesFromLocalFilesCommand();
			private set => SetAddNewOpticalDevicesFromLocalFilesCommand(value);
		}

		[Command]
		public ICommand AddNewOpticalDevicesFromLocalTopas3FilesCommand
		{
			get => GetAddNewOpticalDevicesFromLocalTopas3FilesCommand();
			private set => SetAddNewOpticalDevicesFromLocalTopas3FilesCommand(value);
		}

		[Command(ExecuteMethod = nameof(ExportOpticalDeviceToLocalFileAsync))]
		public ICommand ExportOpticalDeviceToLocalFileCommand
		{
			get => GetExportOpticalDeviceToLocalFileCommand();
			private set => SetExportOpticalDeviceToLocalFileCommand(value);
		}

		[Command(ExecuteMethod = nameof(ExportSeparationDeviceToLocalFileAsync))]
		public ICommand ExportSeparationDeviceToLocalFileCommand { get; private set; }

		[Command]
		public ICommand DeleteSeparationDeviceCommand { get; private set; }

		[Command(ExecuteMethod = nameof(ExportOpticalConfigurationToLocalFile))]
		public ICommand ExportWholeOpticalConfigurationToLocalFilesCommand { get; private set; }

		[Command(ExecuteMethod = nameof(ExportSeparationConfigurationToLocalFile))]
		public ICommand ExportWholeSeparationConfigurationToLocalFilesCommand { get; private set; }

		[Command(ExecuteMethod = nameof(AddNewSeparationDevicesFromLocalFilesAsync))]
		public ICommand AddNewSeparationDevicesFromLocalFilesCommand { get; private set; }

		/// <summary>
		/// The command parameter must be the MotorPositionCurve to convert.
		/// </summary>
		[Command(ExecuteMethod = nameof(ConvertMotorCurveToSeparationAsync))]
		public ICommand ConvertMotorCurveToSeparationCommand { get; private set; }

		/// <summary>
		/// Reads a whole optical configuration from a user-chosen file and adds it on the server as
		/// a new configuration; it is not activated here.
		/// </summary>
		private async void _SelectAndUpdateFromLocalOpticalConfiguration()
		{
			var _OpenFileDialog = new OpenFileDialog()
			{
				Filter = "OpticalDevicesConfiguration" + "|*.opticalDevicesConfiguration",
				Multiselect = false,
				CheckPathExists = true
			};

			var _resultVar = _OpenFileDialog.ShowDialog();

			// ShowDialog returns a nullable bool, so only an explicit false cancels here; a null
			// result falls through to the file-name and existence checks.
			if (_resultVar == false || _OpenFileDialog.FileName == null || !File.Exists(_OpenFileDialog.FileName))
				return;

			// A null result means the text could not be deserialized; the helper reports that to
			// the user, so the method just stops.
			var _newCfg = await GlobalStuff.DeserializeObjectShowUserErrorAsync<OpticalDevicesConfiguration>(File.ReadAllText(_OpenFileDialog.FileName));

			if (_newCfg == null)
				return;

			// manage situations where the user selects an existing configuration from disk
			if (_newCfg.GUID == OpticalConfiguration.GUID)
			{
				// generate a new GUID for the config
				_newCfg.GUID = Guid.NewGuid().ToString();
			}

			// Any exception from reading, uploading or the dialog is not caught here and escapes
			// this async void method.
			await UploadOpticalDeviceConfiguration(_newCfg);
		}




		/// <summary>
		/// Same flow as the optical import above, for separation configurations and their own file
		/// extension.
		/// </summary>
		private async void _SelectAndUpdateFromLocalSeparationConfiguration()
		{
			var _OpenFileDialog = new OpenFileDialog()
			{
				Filter = "SeparationDevicesConfiguration" + "|*.separationDevicesConfiguration",
				Multiselect = false,
				CheckPathExists = true
			};

			var _resultVar = _OpenFileDialog.ShowDialog();

			if (_resultVar == false || _OpenFileDialog.FileName == null || !File.Exists(_OpenFileDialog.FileName))
				return;

			// The helper has already told the user when this returns null.
			var _newCfg = await GlobalStuff.DeserializeObjectShowUserErrorAsync<SeparationDevicesConfiguration>(File.ReadAllText(_OpenFileDialog.FileName));

			if (_newCfg == null)
				return;

			// manage situations where the user selects an existing configuration from disk
			if (_newCfg.GUID == SeparationConfiguration.GUID)
			{
				// generate a new GUID for the config
				_newCfg.GUID = Guid.NewGuid().ToString();
			}

			await UploadSeparationDeviceConfiguration(_newCfg);
		}

		#region Sensing config

		/// <summary>
		/// The parameter arrives untyped from the command; null or anything that is not a
		/// PowerMeterConfiguration is ignored.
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

		/// <summary>
		/// Same pattern as DeletePowerMeter, for power feedbacks.
		/// </summary>
		public void DeletePowerFeedback(object _feedback)
		{
			var toDel = _feedback as PowerFeedbackConfiguration;
			if (toDel == null)
			{
				return;
			}

			SensingConfiguration.PowerFeedbacks.Remove(toDel);
		}

		/// <summary>
		/// Same pattern as DeletePowerMeter, for ambient sensors.
		/// </summary>
		public void DeleteAmbientSensor(object _sensor)
		{
			var toDel = _sensor as AmbientSensorConfiguration;
			if (toDel == null)
			{
				return;
			}

			SensingConfiguration.AmbientSensors.Remove(toDel);
		}

		/// <summary>
		/// New entries take the index after the highest one in use.
		/// </summary>
		public void CreateNewPowerMeter()
		{
			// With indices 0 and 3 in use, Select yields 1 and 4, so the new meter gets 4 and the
			// name "Power meter 4"; gaps are never refilled. An empty list gives 0 through
			// DefaultIfEmpty.
			int index = SensingConfiguration.Meters.Select(d => d.Index + 1).DefaultIfEmpty(0).Max();
			SensingConfiguration.Meters.Add(new PowerMeterConfiguration { Index = index, Name = "Power meter " + index });
		}

		public void CreateNewPowerFeedback()
		{
			// Same index rule as CreateNewPowerMeter: one past the highest, or 0 when empty.
			int index = SensingConfiguration.PowerFeedbacks.Select(d => d.Index + 1).DefaultIfEmpty(0).Max();
			SensingConfiguration.PowerFeedbacks.Add(new PowerFeedbackConfiguration { Index = index, Name = "Power feedback " + index });
		}

		public void CreateNewAmbientSensor()
		{
			int index = SensingConfiguration.AmbientSensors.Select(d => d.Index + 1).DefaultIfEmpty(0).Max();
			SensingConfiguration.AmbientSensors.Add(new AmbientSensorConfiguration { Index = index, Name = "Ambient sensor " + index });
		}

		#endregion Sensing config

		#region Optical System config

		public void ClearRequiredPumpConfiguration()
		{
			// Sets an empty string rather than null.
			OpticalConfiguration.RequiredPumpConfiguration = "";
		}

		/// <summary>
		/// Edits not yet uploaded are uploaded first, so the clone holds them; the clone then
		/// becomes the active configuration.
		/// </summary>
		public async void CloneCurrentOpticalConfiguration()
		{
			try
			{
				if (OpticalConfigHasModifications)
				{
					await UploadOpticalDevicesAsync();
				}
				// The server makes the copy from the current GUID and returns the clone's GUID,
				// which is then made active. Any exception from the upload or the clone lands in
				// the catch below and is logged and shown.
				ActiveOpticalConfigurationGUID = ServicesProvider.OpticalConfigurationService.CloneConfiguration(OpticalConfiguration.GUID);
			}
			catch (Exception ex)
			{
				await LogAndShowExceptionAsync(ex);
			}
		}

		public async void CloneCurrentSeparationConfiguration()
		{
			try
			{
				if (SeparationConfigHasModifications)
				{
					await UploadSeparationsDevicesAsync();
				}
				// As for the optical clone: the returned GUID of the server-side copy becomes the
				// active separation configuration.
				ActiveSeparationConfigurationGUID = ServicesProvider.SeparationConfigurationService.CloneConfiguration(SeparationConfiguration.GUID);
			}
			catch (Exception ex)
			{
				await LogAndShowExceptionAsync(ex);
			}
		}

		/// <summary>
		/// Uploads the optical configuration at once instead of waiting for the next sync round.
		/// </summary>
		public Task<bool> SaveOpticalConfigurationNowAsync()
		{
			// The bool tells whether the upload succeeded.
			return UploadOpticalDevicesAsync();
		}

		public void GenerateIdlerFromSignal(Interaction signal)
		{
			// The signal comes from the command parameter; the manipulator does the generation.
			OpticalConfManipulator.GenerateIdlerFromSignalExplicitInteraction(signal);
		}

		/// <summary>
		/// The curve's positions go to the separation device of its optical device; only a curve
		/// made of steps can be converted.
		/// </summary>
		public async Task ConvertMotorCurveToSeparationAsync(MotorPositionCurve curve)
		{
			// If no motor view model exists for the curve's MotorIndex, a null motor is passed on.
			var motor = _GetMotorClientViewModel(curve.MotorIndex)?.Motor;
			// The bool result decides which of the two dialogs is shown.
			if (SeparationConfManipulator.ConvertMotorCurveToSeparation(curve, motor))
			{
				await ShowDialogProvider.ShowInformationAsync("Converted", $"Positions of motor {curve.MotorTitle} for {curve.ParentInteraction.Type} were added to separation device #{curve.ParentInteraction.ParentOpticalDevice.Index}.");
			}
			else
			{
				await ShowDialogProvider.ShowErrorAsync($"Motor curve of {curve.MotorTitle} can't be converted: only a curve made of steps gives separation positions.");
			}
		}

		public void AddNewEmptySeparationDevice()
		{
			SeparationConfManipulator.AddNewEmptySeparationDevice();
		}

		public void CreateNewEmptyInteraction(OpticalDevice parentOpticalDevice)
		{
			OpticalConfManipulator.CreateNewEmptyInteraction(parentOpticalDevice);
		}

		/// <summary>
		/// As an async void command handler it must catch here: an exception escaping an async void
		/// method is raised on the synchronization context instead of reaching a caller.
		/// </summary>
		public async void AddNewInteractionsFromLocalFilesAsync()
		{
			try
			{
				await OpticalConfManipulator.AddNewInteractionsFromLocalFilesAsync();
			}
			catch (Exception e)
			{
				await ShowDialogProvider.ShowErrorAsync("Can't load interactions from files:\n\n" + e.Message);
			}
		}

		/// <summary>
		/// Same catch-and-show pattern as AddNewInteractionsFromLocalFilesAsync; only the message
		/// differs.
		/// </summary>
		public async void AddNewOpticalDevicesFromLocalFilesAsync()
		{
			try
			{
				await OpticalConfManipulator.AddNewOpticalDevicesFromLocalFilesAsync();
			}
			catch (Exception e)
			{
				await ShowDialogProvider.ShowErrorAsync("Can't load OpticalDevices from files:\n\n" + e.Message);
			}
		}

		/// <summary>
		/// Topas 3 files go through their own manipulator method; errors are shown the same way.
		/// </summary>
		public async void AddNewOpticalDevicesFromLocalTopas3Files()
		{
			try
			{
				await OpticalConfManipulator.AddNewOpticalDevicesFromTopas3LocalFilesAsync();
			}
			catch (Exception e)
			{
				await ShowDialogProvider.ShowErrorAsync("Can't load Topas 3 OpticalDevice from files:\n\n" + e.Message);
			}
		}

		/// <summary>
		/// Separation counterpart of the optical import above.
		/// </summary>
		public async void AddNewSeparationDevicesFromLocalFilesAsync()
		{
			try
			{
				await SeparationConfManipulator.AddNewSeparationDevicesFromLocalFilesAsync();
			}
			catch (Exception e)
			{
				await ShowDialogProvider.ShowErrorAsync("Can't load separation devices from files:\n\n" + e.Message);
			}
		}

		private async Task UploadOpticalDeviceConfiguration(OpticalDevicesConfiguration conf)
		{
			// The deserialized object, with its possibly replaced GUID, is turned back into UTF-8
			// JSON because the service takes a stream.
			var json = JsonConvert.SerializeObject(conf);

			var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
			this.ServicesProvider.OpticalConfigurationService.AddNewConfiguration(stream);

			// The message asks the user to activate the configuration, since AddNewConfiguration
			// only adds it.
			await ShowDialogProvider.ShowInformationAsync("Imported optical configuration has been uploaded to the device. Use change optical configuration function to activate it. Name: " + conf.Name + ".");
		}

		private async Task UploadSeparationDeviceConfiguration(SeparationDevicesConfiguration conf)
		{
			// Same upload as for optical configurations, through the separation service.
			var json = JsonConvert.SerializeObject(conf);

			var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
			this.ServicesProvider.SeparationConfigurationService.AddNewConfiguration(stream);

			await ShowDialogProvider.ShowInformationAsync("Imported separation configuration has been uploaded to the device. Use change separation configuration function to activate it. Name: " + conf.Name + ".");
		}

		#endregion Optical System config

		#region IDisposable Support
		protected virtual void Dispose(bool disposing)
		{
			// disposedValue makes further calls no-ops, so the handlers below run at most once.
			if (!disposedValue)
			{
				if (disposing)
				{
					// Cancels whatever runs under _Cts before the rest is torn down.
					_Cts?.Cancel();

					// Unsubscribing keeps OutputControlVM from holding this view model alive
					// through the handler.
					OutputControlVM.PropertyChanged -= OutputControlVM_PropertyChanged;

					StuffToDispose.ForEach(_x => _x.Dispose());
					// Clearing after disposing drops the references so nothing is disposed twice.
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

		private async Task<bool> UploadSensingDevicesAsync()
		{
			// ConfigureAwait(false) lets the serialization and upload after this point continue
			// off the caller's thread.
			await Task.Delay(1).ConfigureAwait(false); // release the calling thread

			var serializedResponseAsString = JsonConvert.SerializeObject(this.SensingConfiguration);

			var stream = new MemoryStream(Encoding.UTF8.GetBytes(serializedResponseAsString));
			try
			{
				// The flag is cleared before the upload. If the upload throws, it is set again
				// and the method returns false.
				SensingConfigHasModifications = false;
				// The hash returned by the service is stored in LastHashForSensingConfiguration.
				LastHashForSensingConfiguration = this.ServicesProvider.SensingConfigurationService.OverwriteActiveConfiguration(stream);
				UpdateSensingCalibration();
				return true;
			}
			catch
			{
				SensingConfigHasModifications = true;
				Trace.WriteLine("Failed uploading sensing devices");
				return false;
			}
		}

		[Obsolete("not really obsolete, logging only")]
		public void UpdateOpticalCalibration()
		{
		}
	}
}
