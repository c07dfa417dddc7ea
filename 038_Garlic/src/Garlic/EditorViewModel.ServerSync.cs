/*
 * Keeps the editor's optical, separation and sensing configurations in step with their
 * configuration services. A polling loop runs on the token of _Cts. In each round it uploads the
 * local configuration when its modified flag is set. Otherwise it compares the server's
 * active-configuration hash with the last one seen and reloads the configuration when they differ.
 * The LastHash fields are state shared by the loop, the upload and the active-GUID setters; each
 * stores the hash it produced so the loop does not read back its own change. The remaining members
 * are property accessors that store a value and call OnPropertyChanged only when the value
 * changed.
 */
using Mint.OpticalSystem;
using Mint.Sensing;
using Mint.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Garlic
{
    public partial class EditorViewModel
    {
        /// <summary>
        /// Backing value for ID, read by GetIdentifier and changed only through SetIdentifier.
        /// </summary>
        private string identifier;
        /// <summary>
        /// Backing fields for the command properties; each is returned by its Get method and
        /// replaced by its Set method, which notifies the binding.
        /// </summary>
        private ICommand clearRequiredPumpConfigurationCommand;
        private ICommand letUserSelectOpticalConfigurationCommand;
        private ICommand cloneCurrentOpticalConfigurationCommand;
        private ICommand deleteCurrentOpticalConfigurationCommand;
        private ICommand cloneCurrentSeparationConfigurationCommand;
        private ICommand deleteCurrentSeparationConfigurationCommand;
        private ICommand letUserSelectSeparationConfigurationCommand;
        private ICommand reloadAvailableImagesFromServerCommand;
        private ICommand generateIdlerFromSignalCommand;
        private ICommand generateIdlerFromSignalExplicitCurvesCommand;
        private ICommand addNewEmptySeparationDeviceCommand;
        private ICommand importAnythingOpticalFromFilesCommand;
        private ICommand importAnythingSeparationFromFilesCommand;
        private ICommand createNewPowerMeterCommand;
        private ICommand createNewReferenceOnlyPowerMeterCommand;
        private ICommand setPowerScannerDataCommand;
        private ICommand createNewPowerFeedbackCommand;
        private ICommand createNewAmbientSensorCommand;
        private ICommand deletePowerMeterCommand;
        private ICommand deletePowerFeedbackCommand;
        private ICommand deleteAmbientSensorCommand;
        private ICommand createNewEmptyInteractionCommand;
        private ICommand addNewInteractionsFromLocalFilesCommand;
        private ICommand deleteOpticalDeviceCommand;
        private ICommand addNewOpticalDevicesFromLocalFilesCommand;
        private ICommand addNewOpticalDevicesFromLocalTopas3FilesCommand;
        private ICommand exportOpticalDeviceToLocalFileCommand;

        /// <summary>
        /// Pushes the whole optical configuration as UTF-8 JSON, replacing the server's active one.
        /// It reports success as a bool instead of throwing, and the sync round runs the sanity
        /// check on true. The hash the service returns becomes LastHashForOpticalConfiguration, so
        /// the next poll finds the server hash unchanged and does not reload this upload.
        /// </summary>
        async Task<bool> UploadOpticalDevicesAsync()
        {
            // this prevents recursive request errors in wcf. No idea why...
            await Task.Delay(1).ConfigureAwait(false);
            // Serialization runs before the try, so an exception here leaves the modified flag as
            // it was and propagates to the caller; in the sync loop that ends the round.
            var json = JsonConvert.SerializeObject(OpticalConfiguration);
            try
            {
                // The modified flag is cleared before the upload, so edits made during the upload
                // set it again; a failed upload sets it back to true.
                OpticalConfigHasModifications = false;
                LastHashForOpticalConfiguration = ServicesProvider.OpticalConfigurationService
                    .OverwriteActiveConfiguration(new MemoryStream(UTF8Encoding.UTF8.GetBytes(json)));
                // Runs only after the service accepted the upload; if it throws, the catch below
                // marks the configuration modified again and the upload is repeated next round.
                UpdateOpticalCalibration();
                Trace.WriteLine("hash for opt on change: " + LastHashForOpticalConfiguration);
                return true;
            }
            catch
            {
                OpticalConfigHasModifications = true;
                Trace.WriteLine("Failed uploading optical devices");
                return false;
            }
        }
        private OpticalDevicesConfiguration GetOpticalConfiguration()
        {
            return OpticalConfiguration;

        }
        private SeparationDevicesConfiguration GetSeparationConfiguration()
        {

            return SeparationConfiguration;
        }
        /// <summary>
        /// Entry point for the sync loop, run with the token of _Cts. Cancelling that token makes
        /// Task.Delay throw TaskCanceledException, which is how the loop normally ends and is
        /// swallowed here; any other exception is logged and rethrown to whoever awaits this task.
        /// </summary>
        private async Task SyncConfigurationToServerLoggedAsync()
        {
            try
            {
                await SyncConfigurationToServerAsync(_Cts.Token);
            }
            catch (TaskCanceledException)
            { return; }
            catch (Exception ex) { Utils.exceptionLogger.logException(ex); throw; }

        }

        /// <summary>
        /// Runs until the token is cancelled. Each round uploads a configuration edited here, or
        /// loads it again when the server's active one changed (another configuration was
        /// activated, or the device was changed), and refreshes the lists of configurations.
        /// </summary>
        private async Task SyncConfigurationToServerAsync(CancellationToken token)
        {
            // The loop has no exit of its own; only the cancellation thrown by Task.Delay leaves
            // it.
            while (true)
            {
                // The wait comes first, so the first round starts one full period after the loop
                // begins. It sits outside the try below, so cancellation ends the loop instead of
                // being caught as a failed round.
                await Task.Delay(SyncPeriodMilliseconds, token);
                // While disconnected, rounds are skipped without touching flags or hashes, so
                // pending edits wait until the connection returns.
                if (!ServicesProvider.IsConnected)
                {
                    continue;
                }
                try
                {
                    // The kinds run in this order within a round; an exception in one skips the
                    // ones after it until the next round.
                    await SyncOpticalConfigurationAsync();
                    await SyncSeparationConfigurationAsync();
                    await SyncSensingConfigurationAsync();
                }
                catch (Exception ex)
                {
                    // A round that fails (the server went away) is tried again on the next one.
                    Trace.WriteLine("Configuration sync failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// One round for the optical kind. Local edits win: when the modified flag is set, the
        /// round only uploads and reads nothing from the server. Otherwise it refreshes the list of
        /// available configurations, then reloads the active configuration only when its hash
        /// differs from the last one seen.
        /// </summary>
        private async Task SyncOpticalConfigurationAsync()
        {
            var service = ServicesProvider.OpticalConfigurationService;
            if (OpticalConfigHasModifications)
            {
                // A failed upload has set the flag again, so the next round retries it; the sanity
                // check runs only after a successful upload.
                if (await UploadOpticalDevicesAsync())
                {
                    RunOnUiContext(CheckOpticalConfigurationSanity);
                }
                return;
            }
            List<SimpleConfigurationInfo> available = service.AvailableConfigurationsSimple();
            RunOnUiContext(() =>
            {
                // The bound list is replaced only when GUIDs or names differ, so an unchanged
                // server list does not reassign the property every period.
                if (!SameConfigurationInfos(available, AvailableOpticalConfigurations))
                {
                    AvailableOpticalConfigurations = available;
                }
            });
            // Example: after an upload stored hash H, a server still reporting H causes no read;
            // once its active configuration changes to one with hash K, K differs from H and the
            // configuration is read and K recorded.
            string hash = service.ActiveConfigurationHash();
            if (hash == LastHashForOpticalConfiguration)
            {
                return;
            }
            var configuration = ReadActiveConfiguration<OpticalDevicesConfiguration>(service);
            // Send waits for the assignment, so the hash is recorded only once the new
            // configuration is in place; if reading or deserializing throws, the old hash stays
            // and the read is tried again next round.
            RunOnUiContext(() => OpticalConfiguration = configuration);
            LastHashForOpticalConfiguration = hash;
        }

        /// <summary>
        /// Same round as for optical, using the separation service, flag, list and hash; the sanity
        /// check runs when the upload reports success.
        /// </summary>
        private async Task SyncSeparationConfigurationAsync()
        {
            var service = ServicesProvider.SeparationConfigurationService;
            if (SeparationConfigHasModifications)
            {
                if (await UploadSeparationsDevicesAsync())
                {
                    RunOnUiContext(CheckSeparationConfigurationSanity);
                }
                return;
            }
            List<SimpleConfigurationInfo> available = service.AvailableConfigurationsSimple();
            RunOnUiContext(() =>
            {
                if (!SameConfigurationInfos(available, AvailableSeparationConfigurations))
                {
                    AvailableSeparationConfigurations = available;
                }
            });
            string hash = service.ActiveConfigurationHash();
            if (hash == LastHashForSeparationConfiguration)
            {
                return;
            }
            var configuration = ReadActiveConfiguration<SeparationDevicesConfiguration>(service);
            RunOnUiContext(() => SeparationConfiguration = configuration);
            LastHashForSeparationConfiguration = hash;
        }

        /// <summary>
        /// Sensing has no list of available configurations to refresh and no sanity check. The
        /// upload's result is not used here, so whether the next round uploads again depends only
        /// on SensingConfigHasModifications.
        /// </summary>
        private async Task SyncSensingConfigurationAsync()
        {
            var service = ServicesProvider.SensingConfigurationService;
            if (SensingConfigHasModifications)
            {
                await UploadSensingDevicesAsync();
                return;
            }
            string hash = service.ActiveConfigurationHash();
            if (hash == LastHashForSensingConfiguration)
            {
                return;
            }
            var configuration = ReadActiveConfiguration<SensingConfiguration>(service);
            RunOnUiContext(() => SensingConfiguration = configuration);
            LastHashForSensingConfiguration = hash;
        }

        /// <summary>
        /// Compares the two lists item by item in order, using only GUID and Name joined as
        /// "GUID|Name". Example: [(A,"x"),(B,"y")] against [(B,"y"),(A,"x")] gives false, so a
        /// reordered server list is also reassigned. Both lists must be non-null, because Select on
        /// null throws.
        /// </summary>
        private static bool SameConfigurationInfos(List<SimpleConfigurationInfo> first, List<SimpleConfigurationInfo> second)
        {
            return first.Select(d => d.GUID + "|" + d.Name).SequenceEqual(second.Select(d => d.GUID + "|" + d.Name));
        }

        /// <summary>
        /// Reads the service's active configuration stream to the end as text and deserializes it
        /// as JSON into T; disposing the reader also disposes the stream. All three kinds use this
        /// helper through IConfigurationSystemService.
        /// </summary>
        private static T ReadActiveConfiguration<T>(IConfigurationSystemService service)
        {
            using (var reader = new StreamReader(service.GetActiveConfiguration()))
            {
                return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Bound collections and the configurations are changed on the thread that created the
        /// editor; without a synchronization context the action runs at once.
        /// </summary>
        private void RunOnUiContext(Action action)
        {
            if (_UiContext == null)
            {
                action();
            }
            else
            {
                // Send is synchronous: the caller waits until the action has run on the context's
                // thread, and the sync rounds rely on this before recording a hash.
                _UiContext.Send(_ => action(), null);
            }
        }
        /// <summary>
        /// Passes the import argument unchanged to the optical import handler; the separation
        /// handler below does the same.
        /// </summary>
        void HandleOpticalImportCallback(object x)
        { ImportAnythingOpticalCallBack(x); }
        void HandleSeparationImportCallback(object x)
        {
            ImportAnythingSeparationCallBack(x);
        }
        string GetOpticalConfigurationGuid() => OpticalConfiguration.GUID;
        /// <summary>
        /// Switches the server's active optical configuration to the given GUID and loads that
        /// configuration into the editor. An equal value (ordinal comparison) returns at once
        /// without notifying. A null value, or the GUID of the configuration already loaded,
        /// changes nothing but still notifies, so a binding that pushed it reads the current value
        /// back. Service errors are logged and swallowed, and the notification still follows.
        /// </summary>
        void SetActiveOpticalConfigurationGuid(string value)
        {
            if (string.Equals(ActiveOpticalConfigurationGUID, value, StringComparison.Ordinal)) { return; }
            // The try below is the else branch: only a non-null GUID that differs from the loaded
            // configuration's GUID reaches the service.
            if (value == null || value == OpticalConfiguration.GUID) { }
            else
           try
            {
                // OutputControlVM is told before the service switches; the separation setter has
                // no such step.
                OutputControlVM.OpticalConfigChanging();
                ServicesProvider.OpticalConfigurationService.SetActiveConfiguration(value);
                // GUIDs the service does not know are ignored, and the current selection stays.
                if (ServicesProvider.OpticalConfigurationService.TryGetValue(value, out OpticalDevicesConfiguration config))
                {
                    OpticalConfiguration = config;
                    // Recording the new active hash keeps the next sync round from reading this
                    // same configuration again.
                    LastHashForOpticalConfiguration = ServicesProvider.OpticalConfigurationService.ActiveConfigurationHash();
                }
            }
            catch (Exception ex)
            {
                Utils.exceptionLogger.logException(ex);
            }

            OnPropertyChanged(nameof(ActiveOpticalConfigurationGUID));
        }
        string GetSeparationConfigurationGuid() => SeparationConfiguration.GUID;

        /// <summary>
        /// Same flow as the optical GUID setter, for separation, without notifying OutputControlVM.
        /// </summary>
        void SetActiveSeparationConfigurationGuid(string value)
        {

            if (string.Equals(ActiveSeparationConfigurationGUID, value, StringComparison.Ordinal)) { return; }
            if (value == null || value == SeparationConfiguration.GUID) { }
            else
            try
            {
                ServicesProvider.SeparationConfigurationService.SetActiveConfiguration(value);
                if (ServicesProvider.SeparationConfigurationService.TryGetValue(value, out SeparationDevicesConfiguration config))
                {
                    SeparationConfiguration = config;
                    LastHashForSeparationConfiguration = ServicesProvider.SeparationConfigurationService.ActiveConfigurationHash();
                }
            }
            catch (Exception ex)
            {
                Utils.exceptionLogger.logException(ex);
            }

            OnPropertyChanged(nameof(ActiveSeparationConfigurationGUID));
        }

        string GetIdentifier() => identifier;

        /// <summary>
        /// Ordinal comparison, so values that differ only in case count as a change; the
        /// notification names ID, the public property this backs.
        /// </summary>
        void SetIdentifier(string value)
        {
            if (string.Equals(identifier, value, StringComparison.Ordinal)) { return; }
            identifier = value;
            OnPropertyChanged(nameof(ID));
        }

        ICommand GetClearRequiredPumpConfigurationCommand() => clearRequiredPumpConfigurationCommand;

        /// <summary>
        /// Every command setter follows this pattern: object.Equals returns early for the same
        /// instance or for two nulls, so OnPropertyChanged fires only when a different command is
        /// stored, and it names the public property, not the field.
        /// </summary>
        void SetClearRequiredPumpConfigurationCommand(ICommand value)
        {
            if (object.Equals(clearRequiredPumpConfigurationCommand, value)) { return; }
            clearRequiredPumpConfigurationCommand = value;
            OnPropertyChanged(nameof(ClearRequiredPumpConfigurationCommand));
        }

        ICommand GetLetUserSelectOpticalConfigurationCommand() => letUserSelectOpticalConfigurationCommand;

        void SetLetUserSelectOpticalConfigurationCommand(ICommand value)
        {
            if (object.Equals(letUserSelectOpticalConfigurationCommand, value)) { return; }
            letUserSelectOpticalConfigurationCommand = value;
            OnPropertyChanged(nameof(LetUserSelectOpticalConfigurationCommand));
        }

        ICommand GetCloneCurrentOpticalConfigurationCommand() => cloneCurrentOpticalConfigurationCommand;

        void SetCloneCurrentOpticalConfigurationCommand(ICommand value)
        {
            if (object.Equals(cloneCurrentOpticalConfigurationCommand, value)) { return; }
            cloneCurrentOpticalConfigurationCommand = value;
            OnPropertyChanged(nameof(CloneCurrentOpticalConfigurationCommand));
        }

        ICommand GetDeleteCurrentOpticalConfigurationCommand() => deleteCurrentOpticalConfigurationCommand;

        void SetDeleteCurrentOpticalConfigurationCommand(ICommand value)
        {
            if (object.Equals(deleteCurrentOpticalConfigurationCommand, value)) { return; }
            deleteCurrentOpticalConfigurationCommand = value;
            OnPropertyChanged(nameof(DeleteCurrentOpticalConfigurationCommand));
        }

        ICommand GetCloneCurrentSeparationConfigurationCommand() => cloneCurrentSeparationConfigurationCommand;

        void SetCloneCurrentSeparationConfigurationCommand(ICommand value)
        {
            if (object.Equals(cloneCurrentSeparationConfigurationCommand, value)) { return; }
            cloneCurrentSeparationConfigurationCommand = value;
            OnPropertyChanged(nameof(CloneCurrentSeparationConfigurationCommand));
        }

        ICommand GetDeleteCurrentSeparationConfigurationCommand() => deleteCurrentSeparationConfigurationCommand;

        void SetDeleteCurrentSeparationConfigurationCommand(ICommand value)
        {
            if (object.Equals(deleteCurrentSeparationConfigurationCommand, value)) { return; }
            deleteCurrentSeparationConfigurationCommand = value;
            OnPropertyChanged(nameof(DeleteCurrentSeparationConfigurationCommand));
        }

        ICommand GetLetUserSelectSeparationConfigurationCommand() => letUserSelectSeparationConfigurationCommand;

        void SetLetUserSelectSeparationConfigurationCommand(ICommand value)
        {
            if (object.Equals(letUserSelectSeparationConfigurationCommand, value)) { return; }
            letUserSelectSeparationConfigurationCommand = value;
            OnPropertyChanged(nameof(LetUserSelectSeparationConfigurationCommand));
        }

        ICommand GetReloadAvailableImagesFromServerCommand() => reloadAvailableImagesFromServerCommand;

        /// <summary>
        /// Replacing a command with null counts as a change and notifies, so the binding sees the
        /// command removed.
        /// </summary>
        void SetReloadAvailableImagesFromServerCommand(ICommand value)
        {
            if (object.Equals(reloadAvailableImagesFromServerCommand, value)) { return; }
            reloadAvailableImagesFromServerCommand = value;
            OnPropertyChanged(nameof(ReloadAvailableImagesFromServerCommand));
        }

        ICommand GetGenerateIdlerFromSignalCommand() => generateIdlerFromSignalCommand;

        void SetGenerateIdlerFromSignalCommand(ICommand value)
        {
            if (object.Equals(generateIdlerFromSignalCommand, value)) { return; }
            generateIdlerFromSignalCommand = value;
            OnPropertyChanged(nameof(GenerateIdlerFromSignalCommand));
        }

        ICommand GetGenerateIdlerFromSignalExplicitCurvesCommand() => generateIdlerFromSignalExplicitCurvesCommand;

        void SetGenerateIdlerFromSignalExplicitCurvesCommand(ICommand value)
        {
            if (object.Equals(generateIdlerFromSignalExplicitCurvesCommand, value)) { return; }
            generateIdlerFromSignalExplicitCurvesCommand = value;
            OnPropertyChanged(nameof(GenerateIdlerFromSignalExplicitCurvesCommand));
        }

        ICommand GetAddNewEmptySeparationDeviceCommand() => addNewEmptySeparationDeviceCommand;

        void SetAddNewEmptySeparationDeviceCommand(ICommand value)
        {
            if (object.Equals(addNewEmptySeparationDeviceCommand, value)) { return; }
            addNewEmptySeparationDeviceCommand = value;
            OnPropertyChanged(nameof(AddNewEmptySeparationDeviceCommand));
        }

        ICommand GetImportAnythingOpticalFromFilesCommand() => importAnythingOpticalFromFilesCommand;

        void SetImportAnythingOpticalFromFilesCommand(ICommand value)
        {
            if (object.Equals(importAnythingOpticalFromFilesCommand, value)) { return; }
            importAnythingOpticalFromFilesCommand = value;
            OnPropertyChanged(nameof(ImportAnythingOpticalFromFilesCommand));
        }

        ICommand GetImportAnythingSeparationFromFilesCommand() => importAnythingSeparationFromFilesCommand;

        void SetImportAnythingSeparationFromFilesCommand(ICommand value)
        {
            if (object.Equals(importAnythingSeparationFromFilesCommand, value)) { return; }
            importAnythingSeparationFromFilesCommand = value;
            OnPropertyChanged(nameof(ImportAnythingSeparationFromFilesCommand));
        }

        ICommand GetCreateNewPowerMeterCommand() => createNewPowerMeterCommand;

        /// <summary>
        /// Storing the same instance again causes no notification.
        /// </summary>
        void SetCreateNewPowerMeterCommand(ICommand value)
        {
            if (object.Equals(createNewPowerMeterCommand, value)) { return; }
            createNewPowerMeterCommand = value;
            OnPropertyChanged(nameof(CreateNewPowerMeterCommand));
        }

        ICommand GetCreateNewReferenceOnlyPowerMeterCommand() => createNewReferenceOnlyPowerMeterCommand;

        void SetCreateNewReferenceOnlyPowerMeterCommand(ICommand value)
        {
            if (object.Equals(createNewReferenceOnlyPowerMeterCommand, value)) { return; }
            createNewReferenceOnlyPowerMeterCommand = value;
            OnPropertyChanged(nameof(CreateNewReferenceOnlyPowerMeterCommand));
        }

        ICommand GetSetPowerScannerDataCommand() => setPowerScannerDataCommand;

        void SetSetPowerScannerDataCommand(ICommand value)
        {
            if (object.Equals(setPowerScannerDataCommand, value)) { return; }
            setPowerScannerDataCommand = value;
            OnPropertyChanged(nameof(SetPowerScannerDataCommand));
        }

        ICommand GetCreateNewPowerFeedbackCommand() => createNewPowerFeedbackCommand;

        void SetCreateNewPowerFeedbackCommand(ICommand value)
        {
            if (object.Equals(createNewPowerFeedbackCommand, value)) { return; }
            createNewPowerFeedbackCommand = value;
            OnPropertyChanged(nameof(CreateNewPowerFeedbackCommand));
        }

        ICommand GetCreateNewAmbientSensorCommand() => createNewAmbientSensorCommand;

        void SetCreateNewAmbientSensorCommand(ICommand value)
        {
            if (object.Equals(createNewAmbientSensorCommand, value)) { return; }
            createNewAmbientSensorCommand = value;
            OnPropertyChanged(nameof(CreateNewAmbientSensorCommand));
        }

        ICommand GetDeletePowerMeterCommand() => deletePowerMeterCommand;

        /// <summary>
        /// Like the other command setters, this one only stores and notifies; running the command
        /// is left to the command object.
        /// </summary>
        void SetDeletePowerMeterCommand(ICommand value)
        {
            if (object.Equals(deletePowerMeterCommand, value)) { return; }
            deletePowerMeterCommand = value;
            OnPropertyChanged(nameof(DeletePowerMeterCommand));
        }

        ICommand GetDeletePowerFeedbackCommand() => deletePowerFeedbackCommand;

        void SetDeletePowerFeedbackCommand(ICommand value)
        {
            if (object.Equals(deletePowerFeedbackCommand, value)) { return; }
            deletePowerFeedbackCommand = value;
            OnPropertyChanged(nameof(DeletePowerFeedbackCommand));
        }

        ICommand GetDeleteAmbientSensorCommand() => deleteAmbientSensorCommand;

        void SetDeleteAmbientSensorCommand(ICommand value)
        {
            if (object.Equals(deleteAmbientSensorCommand, value)) { return; }
            deleteAmbientSensorCommand = value;
            OnPropertyChanged(nameof(DeleteAmbientSensorCommand));
        }

        ICommand GetCreateNewEmptyInteractionCommand() => createNewEmptyInteractionCommand;

        void SetCreateNewEmptyInteractionCommand(ICommand value)
        {
            if (object.Equals(createNewEmptyInteractionCommand, value)) { return; }
            createNewEmptyInteractionCommand = value;
            OnPropertyChanged(nameof(CreateNewEmptyInteractionCommand));
        }

        ICommand GetAddNewInteractionsFromLocalFilesCommand() => addNewInteractionsFromLocalFilesCommand;

        void SetAddNewInteractionsFromLocalFilesCommand(ICommand value)
        {
            if (object.Equals(addNewInteractionsFromLocalFilesCommand, value)) { return; }
            addNewInteractionsFromLocalFilesCommand = value;
            OnPropertyChanged(nameof(AddNewInteractionsFromLocalFilesCommand));
        }

        ICommand GetDeleteOpticalDeviceCommand() => deleteOpticalDeviceCommand;

        void SetDeleteOpticalDeviceCommand(ICommand value)
        {
            if (object.Equals(deleteOpticalDeviceCommand, value)) { return; }
            deleteOpticalDeviceCommand = value;
            OnPropertyChanged(nameof(DeleteOpticalDeviceCommand));
        }

        ICommand GetAddNewOpticalDevicesFromLocalFilesCommand() => addNewOpticalDevicesFromLocalFilesCommand;

        void SetAddNewOpticalDevicesFromLocalFilesCommand(ICommand value)
        {
            if (object.Equals(addNewOpticalDevicesFromLocalFilesCommand, value)) { return; }
            addNewOpticalDevicesFromLocalFilesCommand = value;
            OnPropertyChanged(nameof(AddNewOpticalDevicesFromLocalFilesCommand));
        }

        ICommand GetAddNewOpticalDevicesFromLocalTopas3FilesCommand() => addNewOpticalDevicesFromLocalTopas3FilesCommand;

        void SetAddNewOpticalDevicesFromLocalTopas3FilesCommand(ICommand value)
        {
            if (object.Equals(addNewOpticalDevicesFromLocalTopas3FilesCommand, value)) { return; }
            addNewOpticalDevicesFromLocalTopas3FilesCommand = value;
            OnPropertyChanged(nameof(AddNewOpticalDevicesFromLocalTopas3FilesCommand));
        }

        ICommand GetExportOpticalDeviceToLocalFileCommand() => exportOpticalDeviceToLocalFileCommand;

        /// <summary>
        /// The last command setter, built like the others: it stores the value only when it differs
        /// and then notifies.
        /// </summary>
        void SetExportOpticalDeviceToLocalFileCommand(ICommand value)
        {
            if (object.Equals(exportOpticalDeviceToLocalFileCommand, value)) { return; }
            exportOpticalDeviceToLocalFileCommand = value;
            OnPropertyChanged(nameof(ExportOpticalDeviceToLocalFileCommand));
        }
    }
}
