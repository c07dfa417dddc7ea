/*
 * A WPF control that is its own binding source. It lets the user pick a WinTOPAS3 ini file, either
 * from paths read from the registry or through a file dialog, and converts it into a Topas4
 * configuration. The result is kept in LastResult, which every later action reads. ConvertFile
 * must succeed before saving or launching does anything. Saving writes the three parts of the
 * result as JSON files. Launching deep-clones the result, starts a self-hosted server from it
 * (optionally as a demo) and opens a device tab in the main window.
 */
#region Using Directives

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Win32;
using Mint.Configuration;
using Mint.Hardware.Topas3;
using Newtonsoft.Json;
using PostSharp.Patterns.Xaml;
using static Mint.Hardware.Topas3.Topas3ToTopas4ConfigurationConverter;

#endregion

namespace Garlic
{
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using Utils;

    [DependencyObjectInstanceAspect]
    [DependencyObjectAspect]
    [SuppressMessage("ReSharper", "PossibleMultipleEnumeration")]
    [SuppressMessage("ReSharper", "LocalizableElement")]
    [SuppressMessage("ReSharper", "CollectionNeverUpdated.Global")]
    [SuppressMessage("ReSharper", "ExplicitCallerInfoArgument")]
    [SuppressMessage("ReSharper", "AutoPropertyCanBeMadeGetOnly.Global")]
    [SuppressMessage("ReSharper", "NotAccessedField.Local")]
    public partial class Topas3ConverterView : UserControl,  INotifyPropertyChanged
    {
        /// <summary>
        /// Raises PropertyChanged for the given name. When no name is passed, CallerMemberName
        /// fills in the calling property, so setters can call it without arguments.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Placeholder text shown before any file is chosen. HasSelectedFile treats this exact text
        /// as no selection.
        /// </summary>
        private string selectedIniFile = "Not Selected";

        public Topas3ConverterView()
        {
            // InitializeComponent runs first so the XAML elements exist. The registry paths and
            // command bindings are then set up against the live control.
            this.InitializeComponent();
            // Bindings in the XAML resolve against this control's own properties.
            this.DataContext = this;
            this.AddIniFilesFromRegistry();
            // Fills the PostSharpCommand-marked ICommand properties below, linking each one to its
            // Execute method.
            PostSharpCommandBinder.BindCommands(this);
        }

        public string SelectedIniFile
        {
            get => this.selectedIniFile;

            set
            {
                // Uses an ordinal comparison, so a value differing only in case still counts as a
                // change. Assigning the same value raises no events.
                if (string.Equals(selectedIniFile, value, StringComparison.Ordinal))
                {
                    return;
                }

                selectedIniFile = value;

                // HasSelectedFile is derived from this value and has no setter, so its change is
                // announced here.
                this.OnPropertyChanged(nameof(this.HasSelectedFile));
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// For example, "" gives false, "Not Selected" gives false, and a real path such as
        /// "C:\a.ini" gives true.
        /// </summary>
        public bool HasSelectedFile =>
                !string.IsNullOrWhiteSpace(this.SelectedIniFile) &&
                this.SelectedIniFile != "Not Selected";

        /// <summary>
        /// Holds the latest conversion output. It is null before a conversion, while ConvertFile is
        /// running, and after a conversion that failed.
        /// </summary>
        private ConversionResult lastResult;
        private bool conversionFailed;
        private bool isConversionDone;

        public bool ConversionFailed
        {
            get => this.conversionFailed;

            private set
            {
                if (this.conversionFailed == value)
                {
                    return;
                }

                this.conversionFailed = value;
                this.OnPropertyChanged();
            }
        }

        public bool IsConversionDone
        {
            get => this.isConversionDone;

            private set
            {
                if (this.isConversionDone == value)
                {
                    return;
                }

                this.isConversionDone = value;
                this.OnPropertyChanged();
            }
        }



        /// <summary>
        /// Kept private, so the UI sees the result only through Topas3ApiSlot and the save and
        /// launch commands.
        /// </summary>
        private ConversionResult LastResult
        {
            get => this.lastResult;

            set
            {
                if (Equals(this.lastResult, value))
                {
                    return;
                }

                this.lastResult = value;

                // Topas3ApiSlot is computed from this result, so bindings to it must refresh
                // whenever the result is replaced.
                this.OnPropertyChanged(nameof(Topas3ApiSlot));
                this.OnPropertyChanged();
            }
        }

        private ObservableCollection<string> topas3IniFiles = new ObservableCollection<string>();

        public ObservableCollection<string> Topas3IniFiles
        {
            get => this.topas3IniFiles;

            set
            {
                // Compares by reference through Equals, so reassigning the same collection
                // instance raises nothing.
                if (Equals(this.Topas3IniFiles, value))
                {
                    return;
                }

                this.topas3IniFiles = value;

                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns -1 when there is no result or the result does not have exactly one motor board.
        /// Otherwise it returns that board's Index.
        /// </summary>
        [Obsolete]
        public int Topas3ApiSlot
        {
            get
            {
                if (this.LastResult == null || this.LastResult.HardwareConfiguration.MotorBoards.Count != 1)
                {
                    return -1;
                }

                return this.LastResult.HardwareConfiguration.MotorBoards.Single().Index;
            }

            set
            {
                // Compares against the current getter value, so setting -1 while no result exists
                // is a no-op.
                if (this.Topas3ApiSlot == value)
                {
                    return;
                }

                // Only values from 0 to 255 are applied, and only when there is exactly one motor
                // board. Any other value still raises PropertyChanged, and the getter then reports
                // the unchanged index.
                if (this.LastResult != null && this.LastResult.HardwareConfiguration.MotorBoards.Count == 1 &&
                        value >= 0 && value <= 255)
                {
                    // Passes the board's current index as the one to replace. For example, a
                    // single board at index 0 set to 3 calls ChangeMotorBoardIndex(0, 3), after
                    // which the getter returns 3.
                    this.LastResult.HardwareConfiguration.ChangeMotorBoardIndex(this.Topas3ApiSlot, value);
                }

                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Lists the registry paths that are non-blank and exist on disk. It preselects the current
        /// configured path only if that path is among them.
        /// </summary>
        private void AddIniFilesFromRegistry()
        {
            try
            {
                // The Where filter is lazy, so File.Exists runs during the foreach. That keeps its
                // exceptions inside this try block.
                var registryValue = WinTopas3Curves.Converters.IniFile.readWinTOPAS3ConfPaths()
                                                   .Where(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x));

                var currentPath = WinTopas3Curves.Converters.IniFile.readWinTOPAS3ConfPath();

                foreach (var x in registryValue)
                {
                    this.Topas3IniFiles.Add(x);
                }

                if (this.Topas3IniFiles.Contains(currentPath))
                {
                    this.SelectedIniFile = currentPath;
                }

            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so the list may be empty or partly filled.
                exceptionLogger.logException(ex);
            }
        }

        [PostSharpCommand(ExecuteMethod = nameof(SelectFile))]
        public ICommand SelectFileCommand { get; private set; }

        /// <summary>
        /// The dialog filters to *.Ini and allows a single file. A cancelled dialog changes
        /// nothing.
        /// </summary>
        public void SelectFile()
        {
            var openFileDialog = new OpenFileDialog()
            {
                Filter          = "WinTopas3 configuration file|*.Ini;",
                Multiselect     = false,
                CheckPathExists = true
            };

            if (openFileDialog.ShowDialog() == true)

            {
                if (openFileDialog.FileName is null)
                {

                    return;
                }

                this.SelectedIniFile = openFileDialog.FileName;

                // Adds the chosen path to the list only when it is missing, so this method never
                // creates a duplicate entry.
                if (!this.Topas3IniFiles.Contains(openFileDialog.FileName))
                {
                    this.Topas3IniFiles.Add(openFileDialog.FileName);
                }
            }
        }

        [PostSharpCommand(ExecuteMethod = nameof(SaveConversionResults))]
        public ICommand SaveConversionResultsCommand { get; private set; }

        /// <summary>
        /// Does nothing without a conversion result or when the folder dialog is cancelled.
        /// Otherwise it writes three indented JSON files into the chosen folder.
        /// </summary>
        public void SaveConversionResults()
        {
            if (this.LastResult == null)
            {
                return;
            }

            var folderSelectDialog = new FolderSelectDialog()
            {
                Title = "Select folder to save conversion results."
            };


            if (!folderSelectDialog.ShowDialog())
            {
                return;
            }

            var opticalDevicesConfigurationJson =
                    JsonConvert.SerializeObject(this.LastResult.OpticalDevicesConfiguration, Formatting.Indented);

            var separationDevicesConfigurationJson =
                    JsonConvert.SerializeObject(this.LastResult.SeparationDevicesConfiguration, Formatting.Indented);

            var hardwareConfigurationJson =
                    JsonConvert.SerializeObject(this.LastResult.HardwareConfiguration, Formatting.Indented);

            // All three file names are prefixed with the first motor board's Address. For example,
            // an address of 12 gives "12_Motors.json".
            var firstMotorBoardSerial = this.LastResult.HardwareConfiguration.MotorBoards.First().Address;

            var opticalDevicesConfigurationFile =
                    Path.Combine(folderSelectDialog.FileName, $"{firstMotorBoardSerial}_OpticalDevices.opticalDevicesConfiguration");

            var separationDevicesConfigurationFile =
                    Path.Combine(folderSelectDialog.FileName, $"{firstMotorBoardSerial}_SeparationDevices.separationDevicesConfiguration");

            var hardwareConfigurationFile =
                    Path.Combine(folderSelectDialog.FileName, $"{firstMotorBoardSerial}_Motors.json");

            // File.WriteAllText overwrites any existing file with the same name.
            File.WriteAllText(opticalDevicesConfigurationFile, opticalDevicesConfigurationJson);

            File.WriteAllText(separationDevicesConfigurationFile, separationDevicesConfigurationJson);

            File.WriteAllText(hardwareConfigurationFile, hardwareConfigurationJson);

        }

        [PostSharpCommand(ExecuteMethod = nameof(LaunchSelfHostedMintAsDemoWithConversionResults))]
        public ICommand LaunchSelfHostedMintAsDemoWithConversionResultsCommand { get; private set; }

        public void LaunchSelfHostedMintAsDemoWithConversionResults()
        {
            this.LaunchFromConversionResulktMaybeAsDemo(true);

        }

        [PostSharpCommand(ExecuteMethod = nameof(LaunchSelfHostedMintWithConversionResults))]
        public ICommand LaunchSelfHostedMintWithConversionResultsCommand { get; private set; }

        public void LaunchSelfHostedMintWithConversionResults()
        {
            this.LaunchFromConversionResulktMaybeAsDemo(false);
        }

        private void LaunchFromConversionResulktMaybeAsDemo(bool asDemo)
        {
            // A new server loader is created for each launch.
            var loader = new SelfHostedServer();

            // The result is cloned through JSON so the demo suffix below never alters the stored
            // LastResult.
            var converterResult = Utils.JsonSerializationHelpers
                                       .DeepCloneUsingJsonSerialization(this.LastResult);

            if (converterResult == null)
            {
                return;
            }

            if (asDemo)
            {
                // Random.Next(0, 9999) excludes its upper bound, so the suffix ranges from
                // "-Demo-0000" to "-Demo-9998". For example, 42 becomes "-Demo-0042".
                converterResult.SerialNumber += "-Demo-" + (new Random()).Next(0, 9999).ToString("0000");
            }

            try
            {
                loader.LaunchServerFromConversionResults(converterResult, asDemo);

                if (MainWindow.Default != null)
                {
                    // The tab is created for the launched serial number, including any demo
                    // suffix.
                    var tabContent = TabManager.CreateSingleDeviceTab(converterResult.SerialNumber);

                    MainWindow.Default.TabContents.Add(tabContent);

                    // The new tab was appended, so Count - 1 selects it.
                    MainWindow.Default.mainTabControl.SelectedIndex = MainWindow.Default.TabContents.Count - 1;
                }
            }
            catch (Exception ex)
            {
                // Launch and tab errors are logged, not rethrown.
                Utils.exceptionLogger.logException(ex);
            }
        }

        [PostSharpCommand(ExecuteMethod = nameof(ConvertFile))]
        public ICommand ConvertFileNowCommand { get; private set; }

        /// <summary>
        /// Clears IsConversionDone and LastResult first, so bindings never show a previous result
        /// while a new one is pending.
        /// </summary>
        public void ConvertFile()
        {
            this.IsConversionDone = false;
            this.LastResult = null;

            // These early returns leave IsConversionDone false and ConversionFailed at its
            // previous value.
            if (string.IsNullOrWhiteSpace(this.SelectedIniFile))
            {
                return;
            }

            if (!File.Exists(this.SelectedIniFile))
            {
                return;
            }

            try
            {
                this.LastResult  = Mint.Hardware.Topas3.Topas3ToTopas4ConfigurationConverter.ConvertFromTopas3IniFile(this.SelectedIniFile);
                this.ConversionFailed = false;
            }
            catch (Exception ex)
            {
                this.ConversionFailed = true;

                Utils.exceptionLogger.logException(ex);
            }

            // Takes effect only when the new result has exactly one motor board, because the
            // Topas3ApiSlot setter ignores every other case.
            if (!this.ConversionFailed)
            {
                this.Topas3ApiSlot = 3;
            }

            // Set after both success and failure, so the UI reads ConversionFailed to tell the two
            // apart.
            this.IsConversionDone = true;
        }
    }
}
