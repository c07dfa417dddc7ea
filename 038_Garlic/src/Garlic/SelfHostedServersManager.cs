/*
 * Lists the self-hosted server folders on this computer and lets the view revalidate, invalidate,
 * launch or delete each one. RefreshSelfHosts rebuilds the SelfHosts collection from the
 * subfolders of the self-hosted server folder. It skips the master copy, reads a leading
 * underscore as invalidated and marks as running the serials that LocateDevices reports on the
 * same computer. Each command handler raises IsWorking, calls into SelfHostedServer and then
 * refreshes the list. A caught InvalidOperationException is sent to telemetry instead of being
 * rethrown.
 */
using ApplicationInsightsWeaver;
using Microsoft.ApplicationInsights.DataContracts;
using PostSharp.Patterns.Xaml;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using static Mint.Services.MintServicesClientHelpers;

namespace Garlic
{
    public class SelfHostedServersManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Immutable snapshot of one server folder; every refresh builds new entries rather than
        /// updating old ones.
        /// </summary>
        public class SelfHostEntry
        {
            public SelfHostEntry(String serialNumber, Boolean isInvalidated, Boolean isRunning)
            {
                SerialNumber = serialNumber;
                IsInvalidated = isInvalidated;
                IsRunning = isRunning;
            }

            public String SerialNumber { get; }
            public Boolean IsInvalidated { get; }
            public Boolean IsRunning { get; }
        }

        public SelfHostedServersManager(IShowDialog showDialog)
        {
            // Commands are bound before the first refresh, so the view can use them as soon as the
            // list is filled.
            Utils.PostSharpCommandBinder.BindCommands(this);
            ShowDialog = showDialog;
            RefreshSelfHosts();
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] String propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Properties
        private Boolean _hasAnySelfHosts;
        public Boolean HasAnySelfHosts
        {
            get => _hasAnySelfHosts;
            private set
            {
                // Returning early keeps PropertyChanged from firing when the value did not change.
                if (_hasAnySelfHosts == value) return;
                _hasAnySelfHosts = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Get-only, so refreshes clear and refill this same instance and any binding to it stays
        /// attached.
        /// </summary>
        public ObservableCollection<SelfHostEntry> SelfHosts { get; } = new ObservableCollection<SelfHostEntry>();

        private IShowDialog ShowDialog { get; }

        private void RefreshSelfHosts()
        {
            // Clearing first means the early return below leaves an empty list with
            // HasAnySelfHosts false.
            SelfHosts.Clear();
            HasAnySelfHosts = false;
            // No server was ever made on this computer.
            if (!Directory.Exists(SelfHostedServer.SelfHostedServerFolder))
                return;

            // Serials of devices found running on this computer, used only to set IsRunning on
            // each entry.
            List<String> locatedSerials = LocateDevices().Where(d => d.IsSameComputer)
                .Select(d => d.SerialNumber).ToList();
            List<String> directories = Directory.EnumerateDirectories(SelfHostedServer.SelfHostedServerFolder,
                "*", SearchOption.TopDirectoryOnly).ToList();
            // Remove matches the exact path string, so the master copy folder drops out only when
            // the enumerated path is spelled the same way.
            directories.Remove(Path.Combine(SelfHostedServer.SelfHostedServerFolder, SelfHostedServer.MasterCopyFolderName));
            directories.Sort();
            List<SelfHostEntry> temp = new List<SelfHostEntry>();
            foreach (string directory in directories)
            {
                String dirName = Path.GetFileName(directory);
                // For example, a folder "_A1" gives an invalidated entry with serial "A1", while
                // "A1" gives a valid entry with the same serial.
                Boolean isInvalidated = dirName.StartsWith("_");
                String serialNumber = dirName.Substring(isInvalidated ? 1 : 0);

                temp.Add(new SelfHostEntry(serialNumber, isInvalidated, locatedSerials.Contains(serialNumber)));
            }
            // False sorts before true, so valid servers come first, each group ordered by serial.
            temp = temp.OrderBy(x => x.IsInvalidated).ThenBy(x => x.SerialNumber).ToList();
            temp.ForEach(x => SelfHosts.Add(x));
            HasAnySelfHosts = SelfHosts.Any();
        }
        #endregion

        #region RefreshSelfHosts Command
        [Utils.PostSharpCommand]
        public ICommand RefreshServersStateCommand { get; private set; }
        public void RefreshServersState() => RefreshSelfHosts();
        #endregion

        #region ChangeSelfHostValidityCommand
        [Utils.PostSharpCommand]
        public ICommand ChangeSelfHostValidityCommand { get; private set; }
        /// <summary>
        /// An invalidated entry is asked to revalidate and a valid one to invalidate, with the
        /// current flag passed alongside the serial.
        /// </summary>
        public async void ChangeSelfHostValidity(SelfHostEntry entry)
        {
            IsWorking = true;
            SelfHostedServer server = new SelfHostedServer();
            try
            {
                await server.ChangeValidationServerAsync(entry.SerialNumber, entry.IsInvalidated,
                    entry.IsInvalidated ?
                        SelfHostedServer.SelfHostOperation.MarkRevalidatedByUser :
                        SelfHostedServer.SelfHostOperation.MarkInvalidByUser
                    );
            }
            catch (InvalidOperationException e)
            {
                // The user is told the change is deferred, and the exception is then logged at
                // Error severity.
                await ShowDialog.ShowInformationAsync("Server activation/deactivation failed. " +
                    "Server was marked for (de)activation on next available occasion. You are good to go.");
                // if we don't throw, telemetry doesn't show whether this occured and this is not a user-reportable issue
                Logger.TrackException(new ExceptionTelemetry(e) { SeverityLevel = SeverityLevel.Error });
            }
            // Runs after success or a caught failure, so the list shows the folder's new name or
            // state.
            RefreshSelfHosts();
            IsWorking = false;
        }
        #endregion

        #region LaunchSelfHostCommand
        [Utils.PostSharpCommand]
        public ICommand LaunchSelfHostCommand { get; private set; }
        public void LaunchSelfHost(SelfHostEntry entry)
        {
            IsWorking = true;

            SelfHostedServer server = new SelfHostedServer();
            try
            {
                // The launch is not awaited, so this method returns at once and the running state
                // is checked later.
                SelfHostedServer.LaunchReadyServerAsyncNoUpdateChecks(entry.SerialNumber);
            }
            catch (InvalidOperationException e)
            {
                Logger.TrackException(new ExceptionTelemetry(e) { SeverityLevel = SeverityLevel.Critical });
            }

            // After 3000 ms the refresh is sent through the dispatcher, because SelfHosts is
            // changed on the UI thread.
            Task.Factory.StartNew(async () =>
            {
                await Task.Delay(3000);
                await Application.Current.Dispatcher.BeginInvoke(new Action(() => RefreshSelfHosts())); // main thread
            });
            IsWorking = false;
        }
        #endregion

        #region DeleteSelfHostCommand
        [Utils.PostSharpCommand]
        public ICommand DeleteSelfHostCommand { get; private set; }
        public async void DeleteSelfHost(SelfHostEntry entry)
        {
            // Short-circuit: invalidated entries are deleted without a prompt, and only valid ones
            // need confirmation.
            if (!entry.IsInvalidated && ! await ShowDialog.AskForConfirmationAsync("Are you sure you want to delete device "
                + entry.SerialNumber + ", including all configuration files? There is no undo."))
            {
                return;
            }
            IsWorking = true;
            SelfHostedServer server = new SelfHostedServer();
            try
            {
                // Passes the entry's invalidation flag along with the serial to the deletion.
                await server.DeleteServerAsync(entry.SerialNumber, entry.IsInvalidated);
            }
            catch (InvalidOperationException e)
            {
                await ShowDialog.ShowInformationAsync("Deletion failed. Server was marked for deletion on next available occasion. You are good to go.");
                // if we don't throw, telemetry doesn't show whether this occured and this is not a user-reportable issue
                Logger.TrackException(new ExceptionTelemetry(e) { SeverityLevel = SeverityLevel.Error });
            }
            RefreshSelfHosts();
            IsWorking = false;
        }
        #endregion

        #region WorkingState
        private Boolean _isWorking;
        /// <summary>
        /// True while a command handler is running, so the view can show that work is in progress.
        /// </summary>
        public Boolean IsWorking
        {
            get => _isWorking;
            private set
            {
                if (_isWorking == value) return;
                _isWorking = value;
                OnPropertyChanged();
            }
        }
        #endregion
    }
}
