/*
 * Works with the connected server's configuration source control over a REST JSON channel.
 * GetServerConfSourceControlHistory fills ConfigurationHistory. Choosing SelectedCommit asks the
 * server how that commit differs from the current state and fills SelectedCommitChanges and
 * FilesToRestore. RestoreToCommitFromConfigurationHistoryAsync then sends the restore for all
 * files or the ticked ones; each failed request is logged and shown as an error dialog, and a
 * change of serial number empties history and selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading.Tasks;
using Mint.Services;
using Utils;

namespace Garlic
{
    /// <summary>
    /// The device's configuration history: the server's commits, what restoring one would change,
    /// and the restore itself, of all files or of the chosen ones.
    /// </summary>
    public class SingleTopasMiscToolsViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Applied to each request on the source control channel.
        /// </summary>
        private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(10);

        private readonly IDisposable deviceChangedSubscription;
        private IConfigurationSourceControlService sourceControlChannel;
        private string sourceControlAddress;

        public SingleTopasMiscToolsViewModel(ServicesProvider servicesProvider, IShowDialog showDialogProvider, IOutputControlViewModel outputControlViewModel)
        {
            ServicesProvider = servicesProvider;
            ShowDialogProvider = showDialogProvider;
            OutputControlViewModel = outputControlViewModel;
            // A history read from another device is not offered for restoring on this one.
            deviceChangedSubscription = ServicesProvider.ConnectedDeviceSerialNumberChanged.Subscribe(d => ClearHistory());
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public ServicesProvider ServicesProvider { get; }

        public IShowDialog ShowDialogProvider { get; }

        private IOutputControlViewModel OutputControlViewModel { get; }

        /// <summary>
        /// The configuration history of the server the tab is connected to; the channel is made
        /// anew when the tab connects to another server.
        /// </summary>
        private IConfigurationSourceControlService SourceControlService
        {
            get
            {
                // Rebuilt from IP, port and serial number on every use; the first use makes a
                // channel because sourceControlAddress starts null.
                string address = MintServicesPaths.ServiceAddress(ServicesProvider.IpAddress, ServicesProvider.MintServicesPort,
                    ServicesProvider.SerialNumber, MintServicesPaths.ConfigurationSourceControl);
                if (address != sourceControlAddress)
                {
                    (sourceControlChannel as ICommunicationObject)?.Abort();
                    sourceControlChannel = RestClientUtils.CreateHttpJsonBinding<IConfigurationSourceControlService>(SendTimeout, new Uri(address));
                    sourceControlAddress = address;
                }
                return sourceControlChannel;
            }
        }

        /// <summary>
        /// Newest first.
        /// </summary>
        public ObservableCollection<ConfSourceControlCommitInfo> ConfigurationHistory { get; } = new ObservableCollection<ConfSourceControlCommitInfo>();

        private ConfSourceControlCommitInfo selectedCommit;
        public ConfSourceControlCommitInfo SelectedCommit
        {
            get => selectedCommit;
            set
            {
                // Equals on the commit objects, so choosing the same one again keeps its changes
                // and sends no request.
                if (Equals(selectedCommit, value)) return;
                selectedCommit = value;
                OnPropertyChanged();
                // Blocks the setting thread for the request, up to SendTimeout.
                ReadSelectedCommitChanges();
            }
        }

        private ConfSourceControlCommitFullInfo selectedCommitChanges;
        /// <summary>
        /// What restoring the selected commit changes in the current configuration.
        /// </summary>
        public ConfSourceControlCommitFullInfo SelectedCommitChanges
        {
            get => selectedCommitChanges;
            private set
            {
                if (Equals(selectedCommitChanges, value)) return;
                selectedCommitChanges = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// On by default, so a restore takes every file unless this is switched off.
        /// </summary>
        private bool restoreAllFiles = true;
        public bool RestoreAllFiles
        {
            get => restoreAllFiles;
            set
            {
                if (restoreAllFiles == value) return;
                restoreAllFiles = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The files the selected commit differs in, by their path in the configuration folder;
        /// the chosen ones are restored when RestoreAllFiles is off.
        /// </summary>
        public ObservableCollection<FileAndIsSelected> FilesToRestore { get; } = new ObservableCollection<FileAndIsSelected>();

        public void GetServerConfSourceControlHistory()
        {
            // Cleared first, so a failed read leaves an empty list instead of the previous one.
            ClearHistory();
            if (!ServicesProvider.IsConnected)
            {
                // The dialog task is not awaited; the method returns at once.
                ShowDialogProvider.ShowErrorAsync("Configuration history can't be read: no device is connected.");
                return;
            }
            ConfSourceControlHistory history;
            try
            {
                history = SourceControlService.GetAllCommitsHistory();
            }
            catch (Exception ex)
            {
                exceptionLogger.logException(ex);
                ShowDialogProvider.ShowErrorAsync($"Configuration history of {ServicesProvider.SerialNumber} can't be read: {ex.Message}");
                return;
            }
            // Sorted by Date, newest first, before adding.
            foreach (var commit in history.Commits.OrderByDescending(d => d.Date))
            {
                ConfigurationHistory.Add(commit);
            }
        }

        private void ReadSelectedCommitChanges()
        {
            // Cleared before the request, so a failed read or a null selection leaves no changes
            // of another commit.
            SelectedCommitChanges = null;
            FilesToRestore.Clear();
            if (SelectedCommit == null)
                return;
            ConfSourceControlCommitFullInfo changes;
            try
            {
                changes = SourceControlService.CompareCommitToCurrentState(SelectedCommit.Sha);
            }
            catch (Exception ex)
            {
                exceptionLogger.logException(ex);
                ShowDialogProvider.ShowErrorAsync($"Changes of \"{SelectedCommit.Message}\" can't be read: {ex.Message}");
                return;
            }
            SelectedCommitChanges = changes;
            foreach (var file in changes.ChangedFiles)
            {
                // Every file starts unticked, so with RestoreAllFiles off nothing is restored
                // until the user ticks one.
                FilesToRestore.Add(new FileAndIsSelected(file, false));
            }
        }

        /// <summary>
        /// Restores the selected commit; the server reloads afterwards, and the device tab
        /// reconnects to it.
        /// </summary>
        public async Task RestoreToCommitFromConfigurationHistoryAsync()
        {
            // Taken once, so the final message names the commit that was sent even if the
            // selection changes meanwhile.
            var commit = SelectedCommit;
            if (commit == null)
            {
                await ShowDialogProvider.ShowErrorAsync("Select the configuration to restore first.");
                return;
            }
            var settings = new ConfigurationRestoreSettings
            {
                CommitSha = commit.Sha,
                RestoreAllFiles = RestoreAllFiles,
                FilesToRestore = RestoreAllFiles ? new List<string>() : FilesToRestore.Where(d => d.IsSelected).Select(d => d.FileName).ToList()
            };
            // RestoreAllFiles off with nothing ticked stops here without a request.
            if (!settings.RestoreAllFiles && settings.FilesToRestore.Count == 0)
            {
                await ShowDialogProvider.ShowErrorAsync("Select the files to restore, or restore all files.");
                return;
            }
            // Read before Task.Run, so the address check and any channel rebuild happen on the
            // calling thread.
            var service = SourceControlService;
            // Called before the request, whether the restore then succeeds or fails.
            OutputControlViewModel?.OpticalConfigChanging();
            try
            {
                await Task.Run(() => service.RestoreConfigurationToCommit(settings));
            }
            catch (Exception ex)
            {
                exceptionLogger.logException(ex);
                await ShowDialogProvider.ShowErrorAsync($"Restoring the configuration of {ServicesProvider.SerialNumber} failed: {ex.Message}");
                return;
            }
            await ShowDialogProvider.ShowInformationAsync("Configuration restored",
                $"The configuration of {ServicesProvider.SerialNumber} is restored to \"{commit.Message}\" of {commit.Date}. The server reloads it now.");
        }

        private void ClearHistory()
        {
            // Goes through the setter, which also empties SelectedCommitChanges and FilesToRestore
            // when a commit was selected.
            SelectedCommit = null;
            ConfigurationHistory.Clear();
        }

        public void Dispose()
        {
            // Ends the serial-number subscription and aborts the channel if one was made.
            deviceChangedSubscription.Dispose();
            (sourceControlChannel as ICommunicationObject)?.Abort();
        }
    }
}
