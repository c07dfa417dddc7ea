/*
 * Lets a user pick one of several configuration files belonging to the self-hosted server with the
 * given serial number, edit it in a PropertyEditor and save it back. The constructor fills
 * AvailableConfigs with the file names from FilesByType and selects the first one. Through the
 * SelectedConfig setter, that selection reads the file and builds the editor. Reading goes by
 * reflection to the generic ReadFromFile, saving goes through SaveToFile, and both resolve the
 * path with FindPath and share one lock per instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Microsoft.ApplicationInsights.DataContracts;
using PostSharp.Patterns.Model;
using PropertyChanged;
using Utils;
using VisualPropertyEditor;
using Newtonsoft.Json;
using Mint.Laser;
using Mint.Sensing;
using Mint.Configuration;

namespace Garlic
{
    [NotifyPropertyChanged]
    [AddINotifyPropertyChangedInterface]
    public class ConfigurationEditorViewModel
    {
        private IShowDialog _showDialog;
        private string _serialNumber;

        public ConfigurationEditorViewModel(
            IShowDialog showDialog, 
            string serialNumber)
        {
            _showDialog = showDialog;
            _serialNumber = serialNumber;

            // The list holds the five mapped file names, in the order the dictionary enumerates
            // its values.
            AvailableConfigs = new ObservableCollection<string>(FilesByType.Values);
            if (AvailableConfigs.Count > 0)
            {
                // Because the setter reloads, the constructor already reads a file from disk here,
                // so a read failure surfaces from the constructor.
                SelectedConfig = AvailableConfigs.First();
            }
            PostSharpCommandBinder.BindCommands(this);
        }

        private bool _hasAnySelfHosts;
        public bool HasAnySelfHosts
        {
            get => _hasAnySelfHosts;
            private set => _hasAnySelfHosts = value;
        }
        private ObservableCollection<string> _availableConfigs = new ObservableCollection<string>();
        public ObservableCollection<string> AvailableConfigs
        {
            get { return _availableConfigs; }
            private set { _availableConfigs = value; }
        }

        private string _selectedConfig;

        private string _SelectedConfig
        {
            get => _selectedConfig;

            set
            {
                _selectedConfig = value;
            }
        }
        public string SelectedConfig
        {
            get
            {
                return _SelectedConfig;
            }
            set
            {
                _SelectedConfig = value;

                // Every assignment reloads from disk and replaces the editor, even when the value
                // is unchanged, so unsaved edits in the previous editor are dropped.
                ReinitializePropertyEditor(SerialNumber);
            }
        }

        public string SerialNumber => _serialNumber;

        private PropertyEditor _visualPropertyEditor;
        public PropertyEditor VisualPropertyEditor
        {
            get => _visualPropertyEditor;
            set => _visualPropertyEditor = value;
        }

        private IShowDialog ShowDialog => _showDialog;

        /// <summary>
        /// Maps each configuration class to its file name. It is read by key to build paths and by
        /// value to turn a selected file name back into its class.
        /// </summary>
        private static Dictionary<Type, string> FilesByType { get; } = new Dictionary<Type, string>
        {
            { typeof(GeneralConfiguration), ConfigurationFileNames.General },
            { typeof(ShutterControlConfiguration), ConfigurationFileNames.Shutter },
            { typeof(LaserControlConfiguration), ConfigurationFileNames.LaserControl },
            { typeof(GeneralLogsConfig), ConfigurationFileNames.GeneralLogConfig },
            { typeof(SensingConfiguration), ConfigurationFileNames.SensingConfig }
        };

        [PostSharpCommand]
        public ICommand SaveCurrentConfigurationCommand { get;  private set; }

        private void SaveCurrentConfiguration()
        {
            try
            {
                // The result is typed as object, so SaveToFile infers T as object. The target file
                // is still chosen by the runtime type of the instance.
                object modifiedConfiguration = VisualPropertyEditor.GetWrittenConfiguredClass();
                // SaveToFile logs its own write errors and rethrows them, so a failed write
                // reaches the catch below instead of the success dialog.
                SaveToFile(modifiedConfiguration, SerialNumber);

                ShowDialog.ShowInformationAsync("Success", $"{SelectedConfig} of {SerialNumber} saved. Restart Server for changes to take effect");
            }
            catch (Exception)
            {
                ShowDialog.ShowErrorAsync("Failed to save configuration");
            }
        }

        private void ReinitializePropertyEditor(string serialNumber)
        {
            if (SelectedConfig != null)
            {
                //manually update the config of the property editor, by fetching the updated properties and creating a new instance
                var kvp = FilesByType.Where(x => x.Value == SelectedConfig).FirstOrDefault();
                Type type = kvp.Key;
                object updatedConfig = ReadConfigByType(type, serialNumber);

                VisualPropertyEditor = new PropertyEditor(updatedConfig);
            }
        }

        private object ReadConfigByType(Type type, string selectedSelfHost)
        {
            // GetMethod(string) finds the public ReadFromFile by name. Renaming it, making it
            // non-public or adding an overload would break this lookup.
            return typeof(ConfigurationEditorViewModel)
              .GetMethod("ReadFromFile")
              .MakeGenericMethod(type)
              .Invoke(this, new object[] { selectedSelfHost });
        }

        /// <summary>
        /// A type that is not a key exactly throws, including a subclass of a mapped configuration
        /// class.
        /// </summary>
        protected virtual string FindPath(Type type, string selectedSelfHost)
        {
            if (!FilesByType.TryGetValue(type, out string filename))
            {
                throw new KeyNotFoundException($"Type {type} not found in FilePathMap.");
            }

            // For serial S and the shutter type, this gives
            // SelfHostedServerFolder\S\Configuration\Settings\ followed by the shutter file name.
            return Path.Combine(
                Path.Combine(
                    Path.Combine(
                        SelfHostedServer.SelfHostedServerFolder,
                        selectedSelfHost),
                    @"Configuration\Settings"),
                filename);
        }

        /// <summary>
        /// The lock is per instance, so it only orders reads and writes made through this view
        /// model.
        /// </summary>
        private object _FileLock = new object();

        /// <summary>
        /// Saves config to the json file mapped to the configuration class, using Json.net, and writes said file atomically.
        /// Errors are logged and rethrown.
        /// </summary>
        public void SaveToFile<T>(T conf, string selfHost) where T : new()
        {
            // GetType is used instead of typeof(T) because callers such as
            // SaveCurrentConfiguration pass T as object.
            Type type = conf.GetType();
            string filePath = FindPath(type, selfHost);

            try
            {
                lock (_FileLock)
                {
                    FileSystemHelpers.AtomicWriteAllText(filePath, JsonConvert.SerializeObject(conf, Formatting.Indented));
                }
            }
            catch (Exception e)
            {
                // The exception is reported to Application Insights as critical and also to the
                // local logger. Then throw rethrows it with its original stack trace.
                ApplicationInsightsWeaver.Logger.TrackException(new ExceptionTelemetry(e)
                {
                    SeverityLevel = SeverityLevel.Critical
                });
                Utils.exceptionLogger.logException(e);
                throw;
            }
        }

        public T ReadFromFile<T>(string selfHost) where T : new()
        {
            Type type = typeof(T);
            string filePath = FindPath(type, selfHost);

            lock (_FileLock)
            {
                // File.ReadAllText runs outside the no-throw parse, so a missing or unreadable
                // file still throws. Through reflection, that exception arrives wrapped in a
                // TargetInvocationException.
                return Utils.JsonSerializationHelpers.ParseFromStringNoThrow<T>(File.ReadAllText(filePath));
            }
        }
    }
}
