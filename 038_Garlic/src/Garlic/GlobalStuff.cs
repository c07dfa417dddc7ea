using autoUpdater;
using Newtonsoft.Json;
using SimpleMvvmToolkit;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Utils;

namespace Garlic
{
    /// <summary>
    /// Application-wide state. The folders, file filters and file helpers are static; the access
    /// level, the licence agreement and the updater are on Default, which notifies its changes.
    /// </summary>
    public class GlobalStuff : INotifyPropertyChanged
    {
        public static GlobalStuff Default { get; } = new GlobalStuff();

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Folders and files

        private const string CompanyName = "Example Vendor";
        private const string ApplicationName = "Garlic";

        private static string _ConfigurationFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), CompanyName, ApplicationName);

        /// <summary>
        /// Holds the last run state, the per-device preferences and the stamp files (DoNotTrack,
        /// DoNotUpdate, the accepted licence agreement). Created when first asked for.
        /// </summary>
        public static string ConfigurationFolder
        {
            get { return CreatedFolder(_ConfigurationFolder); }
            set { _ConfigurationFolder = value; }
        }

        /// <summary>
        /// One preferences file per device serial number.
        /// </summary>
        public static string PerDeviceConfigurationFolder => CreatedFolder(Path.Combine(ConfigurationFolder, "Devices"));

        /// <summary>
        /// Screen captures and unsent telemetry.
        /// </summary>
        public static string TemporaryFolder => CreatedFolder(Path.Combine(Path.GetTempPath(), ApplicationName));

        public static string ExecutableDirectory => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The windows, tabs and devices open when the program last closed.
        /// </summary>
        public static string LastRunStateFile => Path.Combine(ConfigurationFolder, "LastRunState.json");

        private static string CreatedFolder(string folder)
        {
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A whole optical configuration, as exported from the editor.
        /// </summary>
        public const string OpticalDeviceConfigurationExtension = ".opticalDevicesConfiguration";

        /// <summary>
        /// A single optical device, as exported before whole configurations were.
        /// </summary>
        public const string LegacyOpticalDeviceConfigurationExtension = ".opticalDevice";

        public const string OpticalDevicesConfigurationFilter = "OpticalDevicesConfiguration|*" + OpticalDeviceConfigurationExtension;

        /// <summary>
        /// A single separation device and a whole separation configuration.
        /// </summary>
        public static IReadOnlyList<string> SeparationDeviceConfigurationExtensions { get; } = new[] { ".separationDevice", ".separationDevicesConfiguration" };

        /// <summary>
        /// Returns default(T) when the text is no JSON of T; the user is told why.
        /// </summary>
        public static async Task<T> DeserializeObjectShowUserErrorAsync<T>(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException ex)
            {
                exceptionLogger.logException(ex);
                await ShowUserErrorAsync("The file could not be read as " + typeof(T).Name + ": " + ex.Message);
                return default(T);
            }
        }

        /// <summary>
        /// Asks where to save, suggesting fileName. Nothing is written when the user cancels.
        /// </summary>
        public static async Task SaveSomethingToFileAsync(string filter, string fileName, string contents)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = filter,
                FileName = fileName,
                OverwritePrompt = true
            };
            if (dialog.ShowDialog() != true)
                return;
            try
            {
                await Task.Run(() => FileSystemHelpers.AtomicWriteAllText(dialog.FileName, contents));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                exceptionLogger.logException(ex);
                await ShowUserErrorAsync("Could not save " + dialog.FileName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Asks for a file and returns its text, or null when the user cancels, picks a file whose
        /// extension is not one of acceptedExtensions, or the file cannot be read. The accepted
        /// extensions are offered first in the dialog.
        /// </summary>
        public static async Task<string> LoadTextFromFileAsync(string filter, string fileName, IEnumerable<string> acceptedExtensions)
        {
            var extensions = (acceptedExtensions ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrEmpty(x)).ToList();
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = FilterWithAcceptedExtensions(filter, extensions),
                FileName = fileName,
                CheckFileExists = true,
                Multiselect = false
            };
            if (dialog.ShowDialog() != true)
                return null;
            if (extensions.Count > 0 && !extensions.Any(x => string.Equals(Path.GetExtension(dialog.FileName), x, StringComparison.OrdinalIgnoreCase)))
            {
                await ShowUserErrorAsync("Only " + string.Join(", ", extensions) + " files can be loaded here.");
                return null;
            }
            try
            {
                return await Task.Run(() => File.ReadAllText(dialog.FileName));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                exceptionLogger.logException(ex);
                await ShowUserErrorAsync("Could not read " + dialog.FileName + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// "Accepted files|*.a;*.b|" put before filter, so that the dialog starts with every
        /// accepted extension.
        /// </summary>
        private static string FilterWithAcceptedExtensions(string filter, List<string> extensions)
        {
            if (extensions.Count == 0)
                return filter;
            var accepted = "Accepted files|" + string.Join(";", extensions.Select(x => "*" + x));
            return string.IsNullOrEmpty(filter) ? accepted : accepted + "|" + filter;
        }

        private static Task ShowUserErrorAsync(string message)
        {
            return new WhoShowsDialogResolver().ResolveDialogShower().ShowErrorAsync(message);
        }

        #endregion

        #region Access level

        /// <summary>
        /// Editing the device's configurations needs at least this level.
        /// </summary>
        public const int AdvancedUserLevel = 100;

        private const int Level50 = 50;
        private const int UserLevel = 0;
        private const int NoLevel = -1;

        private int _AccessLevel = UserLevel;

        /// <summary>
        /// Every change is told to the bus's AccessLevelChanged receivers. Only the user level is
        /// reached through a password (the empty one); higher levels are set here directly.
        /// </summary>
        public int AccessLevel
        {
            get { return _AccessLevel; }
            set
            {
                if (_AccessLevel == value) return;
                _AccessLevel = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasNoLevel));
                OnPropertyChanged(nameof(HasAtLeastLevel50));
                OnPropertyChanged(nameof(CurrentAccessLevelName));
                MessageBus.Default.Notify(MessageBusTokens.AccessLevelChanged, this, new NotificationEventArgs(CurrentAccessLevelName));
            }
        }

        /// <summary>
        /// True after a refused password, until a level is set again.
        /// </summary>
        public bool HasNoLevel => AccessLevel <= NoLevel;

        public bool HasAtLeastLevel50 => AccessLevel >= Level50;

        public string CurrentAccessLevelName
        {
            get
            {
                if (HasNoLevel)
                    return "None";
                if (AccessLevel >= AdvancedUserLevel)
                    return "Advanced user (" + AccessLevel + ")";
                if (AccessLevel > UserLevel)
                    return "Level " + AccessLevel;
                return "User";
            }
        }

        public void SetAccesLevelToUser()
        {
            AccessLevel = UserLevel;
        }

        /// <summary>
        /// The empty password gives the user level; no other password is known, so any other is
        /// refused and leaves no level. True when the password was accepted.
        /// </summary>
        public Task<bool> TrySetAccessLevelAsync(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                SetAccesLevelToUser();
                return Task.FromResult(true);
            }
            Trace.WriteLine("Access level password refused.");
            AccessLevel = NoLevel;
            return Task.FromResult(false);
        }

        #endregion

        private bool _IsApplicationStarting;

        /// <summary>
        /// True while the views saved by the last run are being created.
        /// </summary>
        public bool IsApplicationStarting
        {
            get { return _IsApplicationStarting; }
            set
            {
                if (_IsApplicationStarting == value) return;
                _IsApplicationStarting = value;
                OnPropertyChanged();
            }
        }

        #region Licence agreement

        private static string LicenseAgreementAcceptedFile => Path.Combine(ConfigurationFolder, "LicenseAgreementAccepted");

        /// <summary>
        /// True until the user accepts the licence agreement; the acceptance is kept as a stamp file
        /// in the configuration folder, so setting true asks for it again on this and every later
        /// start.
        /// </summary>
        public bool HasUnAcceptedLicenseAgreement
        {
            get { return !File.Exists(LicenseAgreementAcceptedFile); }
            set
            {
                if (HasUnAcceptedLicenseAgreement == value) return;
                if (value)
                    File.Delete(LicenseAgreementAcceptedFile);
                else
                    FileSystemHelpers.AtomicWriteAllText(LicenseAgreementAcceptedFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                OnPropertyChanged();
            }
        }

        #endregion

        #region Updates

        /// <summary>
        /// Tried first; a versions file put here (for example for a computer without internet)
        /// takes precedence over the web one.
        /// </summary>
        public static string UpdateVersionsFileLocal { get; set; } = Path.Combine(_ConfigurationFolder, "versions.xml");

        public static string UpdateVersionsFileHttp { get; set; } = "https://www.vendor.example/updates/Garlic/versions.xml";

        private autoUpdaterAttached _Updater;

        /// <summary>
        /// Made on first use, with the program's arguments, so that it also cleans up after an
        /// update that started this run.
        /// </summary>
        private autoUpdaterAttached Updater => _Updater ?? (_Updater = new autoUpdaterAttached(UpdateVersionsFileLocal, UpdateVersionsFileHttp, App.Args ?? new string[0]));

        public autoUpdaterAttached.tryCheckForUpdateResult TryCheckForUpdate()
        {
            return Updater.tryCheckForUpdate();
        }

        /// <summary>
        /// Downloads the newer version in the background; the next start finds it ready and
        /// launches the update.
        /// </summary>
        public void DownloadUpdate()
        {
            Updater.startDownloadUpdate(CancellationToken.None);
        }

        #endregion
    }
}
