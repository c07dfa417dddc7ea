/*
 * Unpacks a configuration zip archive into a fresh temporary folder, reads optical, separation and
 * motor settings from JSON files and image files as raw bytes into collections the view can bind
 * to, and then deletes the temporary folder. The collections stay empty until Setup runs.
 * Extraction sets SettingsFolder and TempFolderToDelete, and the fill methods then read from those
 * paths. The two commands pass either one selected item or the whole image holder to the callback
 * given by the caller. Telemetry events from this view model get the archive name added.
 */
using Microsoft.ApplicationInsights.DataContracts;
using Mint;
using Mint.Configuration;
using Mint.OpticalSystem;
using Mint.Services;
using Newtonsoft.Json;
using PostSharp.Patterns.Xaml;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;
using Utils;

namespace Garlic
{
    [DependencyObjectInstanceAspect]
    public class ImportAnythingFromZipFileViewModel : INotifyPropertyChanged
    {
        private string settingsFolder;
        private string tempFolderToDelete;
        private ImportPicturesHolder images = new ImportPicturesHolder();

        /// <summary>
        /// Adds the archive name, without its folder or extension, to the event's properties under
        /// the key "File".
        /// </summary>
        [ApplicationInsightsWeaver.ModifyTelemetry]
        private void ModifyTelemetryData(EventTelemetry data)
        {
            data.Properties.Add("File", Path.GetFileNameWithoutExtension(ZipFile));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private Action<object> ImportCallback { get; }
        public string ZipFile { get; }

        /// <summary>
        /// A null or empty path, a path with no file behind it, or a null callback throws before
        /// anything is stored. Commands are bound last, after both properties are set.
        /// </summary>
        public ImportAnythingFromZipFileViewModel(string zipFile, Action<object> importCallback)
        {
            if (string.IsNullOrEmpty(zipFile))
                throw new ArgumentException("zipFile is null or empty.", nameof(zipFile));
            if (!File.Exists(zipFile))
                throw new FileNotFoundException("Configuration zip file not found.", zipFile);
            if (importCallback == null)
                throw new ArgumentNullException(nameof(importCallback), "importCallback is null.");

            ImportCallback = importCallback;
            ZipFile = zipFile;
            PostSharpCommandBinder.BindCommands(this);
        }

        // Temporary variables
        private string SettingsFolder
        {
            get => settingsFolder; set
            {
                // The ordinal comparison skips the change notification when the value is
                // unchanged, including null to null.
                if (string.Equals(settingsFolder, value, StringComparison.Ordinal))
                    return;

                settingsFolder = value;
                OnPropertyChanged();
            }
        }
        private string TempFolderToDelete
        {
            get => tempFolderToDelete; set
            {
                if (string.Equals(tempFolderToDelete, value, StringComparison.Ordinal))
                    return;

                tempFolderToDelete = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The order matters: extraction sets the paths that the fill step reads, and the temporary
        /// folder is removed only after every file has been read.
        /// </summary>
        public void Setup()
        {
            // Extract all files to a temporary location
            ExtractZipToTempFolder();
            // Read every file in the temp directory
            FillFromFiles();

            // Delete temporary location
            if (Directory.Exists(TempFolderToDelete))
                Utils.FileSystemHelpers.DeleteDirectoryIncludingReadOnlyFiles(TempFolderToDelete);
        }


        #region Data
        public FullyObservableCollection<OpticalDevicesConfiguration> OpticalDevicesConfiguration { get; } = new FullyObservableCollection<OpticalDevicesConfiguration>();
        public FullyObservableCollection<SeparationDevicesConfiguration> SeparationDevicesConfiguration { get; } = new FullyObservableCollection<SeparationDevicesConfiguration>();
        public ObservableCollection<MotorData> Motors { get; } = new ObservableCollection<MotorData>();

        private ImportPicturesHolder Images
        {
            get => images; set
            {
                if (Equals(images, value))
                    return;

                images = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Holds pairs of file name and file content. ImportAllPictures passes this holder as a
        /// whole to the callback.
        /// </summary>
        public class ImportPicturesHolder
        {
            public List<Tuple<string, byte[]>> Images { get; } = new List<Tuple<string, byte[]>>();
        }
        #endregion

        [PostSharpCommand]
        public ICommand ImportSelectedItemCommand { get; private set; }
        /// <summary>
        /// A null selection is ignored. Any other object goes to the callback unchanged.
        /// </summary>
        public void ImportSelectedItem(object selectedItem)
        {
            if (selectedItem == null)
                return;

            ImportCallback(selectedItem);
        }

        [PostSharpCommand]
        public ICommand ImportAllPicturesCommand { get; private set; }
        /// <summary>
        /// The callback gets the ImportPicturesHolder instance, not the list inside it.
        /// </summary>
        public void ImportAllPictures()
        {
            ImportCallback(Images);
        }

        #region Helper Methods
        private void ExtractZipToTempFolder()
        {
            // These are the first 10 characters of the hyphenated GUID string: eight hex digits, a
            // hyphen and one more hex digit, such as "3f2a9c1e-7".
            string guidSub = Guid.NewGuid().ToString().Substring(0, 10);
            string tempFolder = Path.Combine(Path.GetTempPath(), guidSub);

            // A leftover folder with the same name is deleted, and the code waits 500 ms before
            // the folder is created again.
            if (Directory.Exists(tempFolder))
            {
                Utils.FileSystemHelpers.DeleteDirectoryIncludingReadOnlyFiles(tempFolder);
                Thread.Sleep(500);
            }

            // The archive is extracted into the configuration subfolder, so the archive's root
            // maps onto that folder. ExtractToDirectory creates the subfolder.
            string configFolder = Path.Combine(tempFolder, SelfHostedServer.ConfigurationFolderName);
            Directory.CreateDirectory(tempFolder);

            // Unpack ZipFile to a temporary location
            System.IO.Compression.ZipFile.ExtractToDirectory(ZipFile, configFolder);

            // Fill variables for easier access
            SettingsFolder = Path.Combine(tempFolder, SelfHostedServer.SettingsFolderName);
            TempFolderToDelete = tempFolder;
        }

        /// <summary>
        /// Optical, separation and motor settings are read in that order, and images come last.
        /// Each settings step reads a fixed file with File.ReadAllText, which throws if the file is
        /// missing, whereas FillImages accepts a missing folder.
        /// </summary>
        private void FillFromFiles()
        {
            FillOptical();
            FillSeparation();
            FillMotors();

            // We always want to load the images
            FillImages();
        }
        /// <summary>
        /// Every stored configuration is added. The one whose GUID matches ActiveConfigurationGUID
        /// has " (Active)" appended to its name, so "Default" becomes "Default (Active)".
        /// </summary>
        private void FillOptical()
        {
            ConfigurationManager<OpticalDevicesConfiguration> config = JsonConvert.DeserializeObject<ConfigurationManager<OpticalDevicesConfiguration>>(File.ReadAllText(Path.Combine(SettingsFolder, ConfigurationFileNames.Optical)));
            // This may or may not be the active one
            foreach (OpticalDevicesConfiguration cfg in config.GetConfigurations())
            {
                OpticalDevicesConfiguration.Add(cfg);
                if (cfg.GUID == config.ActiveConfigurationGUID)
                {
                    cfg.Name += " (Active)";
                }
            }
        }
        /// <summary>
        /// Follows the same steps as FillOptical, but for the separation settings file.
        /// </summary>
        private void FillSeparation()
        {
            ConfigurationManager<SeparationDevicesConfiguration> config = JsonConvert.DeserializeObject<ConfigurationManager<SeparationDevicesConfiguration>>(File.ReadAllText(Path.Combine(SettingsFolder, ConfigurationFileNames.Separation)));
            // This may or may not be the active one
            foreach (SeparationDevicesConfiguration cfg in config.GetConfigurations())
            {
                SeparationDevicesConfiguration.Add(cfg);
                if (cfg.GUID == config.ActiveConfigurationGUID)
                { 
                    cfg.Name += " (Active)";
                }
            }
        }
        private void FillMotors()
        {
            // Each MotorConfiguration is converted into a MotorData through
            // GetRepresentationalState, in the order the file lists them.
            HardwareConfiguration config = JsonConvert.DeserializeObject<HardwareConfiguration>(File.ReadAllText(Path.Combine(SettingsFolder, ConfigurationFileNames.Motors)));
            foreach (MotorConfiguration motorConfiguration in config.Motors)
            {
                Motors.Add(motorConfiguration.GetRepresentationalState());
            }
        }
        private void FillImages()
        {
            // This is the Images directory at the root of the archive, because the archive was
            // extracted into the configuration folder.
            string imageFolder = Path.Combine(TempFolderToDelete, SelfHostedServer.ConfigurationFolderName, "Images");

            // A new holder replaces the previous one and raises a change notification. If there is
            // no image folder, the holder stays empty. Only files at the top level of the folder
            // are read.
            Images = new ImportPicturesHolder();

            if (Directory.Exists(imageFolder))
            {
                foreach (var image in Directory.EnumerateFiles(imageFolder))
                {
                    Images.Images.Add(Tuple.Create(Path.GetFileName(image), File.ReadAllBytes(image)));
                }
            }
        }

        #endregion
    }
}
