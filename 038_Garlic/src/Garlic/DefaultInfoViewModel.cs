/*
 * Keeps the device info panel in step with the current optical output. When OutputControlViewModel
 * reports a new OpticalOutput, the view model rebuilds the wavelength rows in OutputTemp or
 * OutputTemp2. It then queues the output for the most-recent-first RecentWavelengths list and
 * looks up the matching preset name in Presets. Presets mirrors the server's preset list, fetched
 * through ServicesProvider.PresetsService. The commands save, delete and apply entries, and
 * Dispose detaches the event handlers and stops Looper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Xaml;
using Utils;
using Mint.OpticalSystem;
using Mint;
using Mint.Services;
using System.Security.Principal;
using System.Security.AccessControl;
using System.ServiceModel;
using MahApps.Metro.IconPacks;

namespace Garlic
{
    public partial class DefaultInfoViewModel : INotifyPropertyChanged, IDisposable
    {
        #region INotify
        /// <summary>
        /// Raised through OnPropertyChanged; the setters below raise it only when the stored value
        /// actually changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propertyName with the calling member's name, so setters can call
        /// OnPropertyChanged() with no argument.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// Marked for ApplicationInsightsWeaver; it adds the connected device's serial number and
        /// model to the Properties of the telemetry event it is given.
        /// </summary>
        [ApplicationInsightsWeaver.ModifyTelemetry]
        void ModifyTelemetryData(Microsoft.ApplicationInsights. DataContracts.EventTelemetry data)
        {
            data.Properties.Add("SN", ServicesProvider.SerialNumber);
            data.Properties.Add("Model", ServicesProvider.DeviceModel);
        }
        /// <summary>
        /// Created in the constructor and only cancelled in Dispose.
        /// </summary>
        readonly CancellationTokenSource _refreshingCancellationTokenSource;

        ServicesProvider ServicesProvider { get; }
        public OutputControlViewModel OutputControlViewModel { get; }

        IShowDialog ShowDialogProvider { get; }
        IDeviceUserPreferencesProvider UserPreferencesProvider { get; }

        /// <summary>
        /// Sorted from the most recent to older
        /// </summary>
        public ObservableCollection<PresetData> RecentWavelengths { get; } = new ObservableCollection<PresetData>();

        /// <summary>
        /// UpdatePresetsFromServer merges server results into this collection, matching entries by
        /// GUID.
        /// </summary>
        public FullyObservableCollection<PresetData> Presets { get; } = new FullyObservableCollection<PresetData> ();

        /// <summary>
        /// The interface argument is cast to the concrete OutputControlViewModel, so any other
        /// implementation throws InvalidCastException here. Handlers are attached before Looper and
        /// the commands are created.
        /// </summary>
        public DefaultInfoViewModel(ServicesProvider servicesProvider, IOutputControlViewModel outputControlViewModel, IShowDialog showDialogProvider, IDeviceUserPreferencesProvider userPreferencesProvider, ShuttersViewModel shuttersViewModel, AmbientSensorsViewModel ambientSensorsViewModel)
        {
            ServicesProvider = servicesProvider;
            ShowDialogProvider = showDialogProvider;
            OutputControlViewModel = (OutputControlViewModel)outputControlViewModel;
            UserPreferencesProvider = userPreferencesProvider;
            ShuttersViewModel = shuttersViewModel;
            UserPreferencesProvider.PropertyChanged += UserPreferencesProvider_PropertyChanged;
            OutputControlViewModel.PropertyChanged += OutputControlViewModel_PropertyChanged;
            // Each change of the connected serial number re-reads IsWavenumberUsed from the user
            // preferences.
            ServicesProvider.ConnectedDeviceSerialNumberChanged.Subscribe(sn => SetupFromUserPreferences());
            AmbientSensorsViewModel = ambientSensorsViewModel;
            // Looper is given a 2 second interval and UpdatePresetsFromServer; that method also
            // catches and logs its own exceptions.
            Looper = new Utils.UpdateStateHelper(TimeSpan.FromSeconds(2), UpdatePresetsFromServer) { IgnoreExceptions = true, LogExceptions = false };
            _refreshingCancellationTokenSource = new CancellationTokenSource();
            // Fills the [PostSharpCommand] ICommand properties declared below.
            PostSharpCommandBinder.BindCommands(this);
            // The task runs on the thread pool, so after about 3 seconds it posts the
            // OutputControlViewModel change notification to the UI dispatcher, which makes
            // bindings read that property again.
            Task.Factory.StartNew(async () =>
            {
                await Task.Delay(3000);
                Application.Current.Dispatcher.BeginInvoke(new Action(() => OnPropertyChanged(nameof(OutputControlViewModel))));
            });
        }

        #region RecentWavelength

        /// <summary>
        /// Capacity of RecentWavelengths; one entry is evicted before an insert when the list holds
        /// exactly this many.
        /// </summary>
        int maxRecentWavelengthToKeep = 10;

        public int MaxRecentWavelengthToKeep
        {
            get { return maxRecentWavelengthToKeep; }
            set
            {
                if (maxRecentWavelengthToKeep == value) return;
                maxRecentWavelengthToKeep = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// When true, AddRecentWavelength and SetRecentWavelength add nothing to RecentWavelengths.
        /// </summary>
        bool freezeRecentWavelengths = false;
        public bool FreezeRecentWavelengths
        {
            get { return freezeRecentWavelengths; }
            set
            {
                if (freezeRecentWavelengths == value) return;
                freezeRecentWavelengths = value;
                OnPropertyChanged();
            }
        }
        #endregion

        /// <summary>
        /// Settle time in seconds, turned into a TimeSpan by AddRecentWavelength; with 2, an output
        /// is recorded only if it is still current 2 seconds later.
        /// </summary>
        double waitMinSecondsBeforeAddingWavelengthToRecent = 2;

        /// <summary>
        /// This amount of time wein later the selected wavelength will be added to the recent 
        /// </summary>
        public double WaitMinSecondsBeforeAddingWavelengthToRecent
        {
            get { return waitMinSecondsBeforeAddingWavelengthToRecent; }
            set
            {
                if (waitMinSecondsBeforeAddingWavelengthToRecent == value) return;
                waitMinSecondsBeforeAddingWavelengthToRecent = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// JoinOpticalOutputs fills OutputTemp with one (wavelength, interaction) row for
        /// single-interaction outputs and clears OutputTemp2, so only one of the two collections
        /// holds rows at a time.
        /// </summary>
        ObservableCollection<Tuple<string, string>> outputTemp = new ObservableCollection<Tuple<string, string>>();
        [Obsolete]
        public ObservableCollection<Tuple<string, string>> OutputTemp
        {
            get { return outputTemp; }
            private set
            {
                if (Equals(OutputTemp, value)) return;
                outputTemp = value;
                OnPropertyChanged();
            }
        }

        ObservableCollection<Tuple<string, string, string>> outputTemp2 = new ObservableCollection<Tuple<string, string, string>>();
        /// <summary>
        /// Rows are (wavelength, interaction part, 1-based position as text) for outputs whose
        /// interaction splits into several parts.
        /// </summary>
        public ObservableCollection<Tuple<string, string, string>> OutputTemp2
        {
            get { return outputTemp2; }
            private set
            {
                if (Equals(OutputTemp2, value)) return;
                outputTemp2 = value;
                OnPropertyChanged();
            }
        }

        bool isIdlerUsed;
        public bool IsIdlerUsed
        {
            get { return isIdlerUsed; }
            private set
            {
                if (isIdlerUsed == value) return;
                isIdlerUsed = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// True when the preferred WavelengthUnits is Cm1; recomputed on any preference change and
        /// on each new connected serial number.
        /// </summary>
        bool isWavenumberUsed;
        public bool IsWavenumberUsed
        {
            get { return isWavenumberUsed; }
            private set
            {
                if (isWavenumberUsed == value) return;
                isWavenumberUsed = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts as a disabled instance instead of null, so bindings have an object before
        /// SetPowerMeters supplies one.
        /// </summary>
        PowerMetersViewModel powerMetersViewModel = PowerMetersViewModel.CreateDisabled();
        public PowerMetersViewModel PowerMetersViewModel
        {
            get { return powerMetersViewModel; }
            private set
            {
                if (Equals(powerMetersViewModel, value)) return;
                powerMetersViewModel = value;
                OnPropertyChanged();
            }
        }

        public AmbientSensorsViewModel AmbientSensorsViewModel
        {
            get;
        }
        public ShuttersViewModel ShuttersViewModel
        {
            get;
        }

        [LogAspect]
        public void SetPowerMeters(PowerMetersViewModel vm)
        {
            PowerMetersViewModel = vm;
        }

        Utils.UpdateStateHelper Looper { get; }

        /// <summary>
        /// Holds the name of the preset behind the current output, or empty when the output is not
        /// a preset or its GUID is not in Presets. The ordinal comparison means only a real text
        /// change notifies.
        /// </summary>
        string lastSetPresetInfo = string.Empty;

        public string LastSetPresetInfo
        {
            get
            {
                return lastSetPresetInfo;
            }
            private set
            {
                if (string.Equals(lastSetPresetInfo, value, StringComparison.Ordinal))
                {
                    return;
                }
                else
                {
                    lastSetPresetInfo = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Returns without contacting the server when presets are unsupported. Otherwise it fetches
        /// the full list and syncs Presets on the dispatcher, matching by GUID and copying Name
        /// onto matched items. Exceptions are logged, not rethrown, so Looper and
        /// AddCurrentAsPreset carry on.
        /// </summary>
        void UpdatePresetsFromServer()
        {
            if (!ServicesProvider.ServerSupportsPresets)
                return;
            try
            {
                var ret = ServicesProvider.PresetsService.GetAll();
                CollectionSyncHelpers.UpdateCollectionDispatch(Presets, ret, t => t, (a, b) => a.GUID == b.GUID, null, (a, b) => a.Name = b.Name);
            }
            catch (Exception e)
            {
                exceptionLogger.logException(e);
            }
        }

        /// <summary>
        /// Sends the rename to the server only; the local Presets entry gets the new name when
        /// UpdatePresetsFromServer next copies names across.
        /// </summary>
        internal void SetPresetName(string guid, string name)
        {
            this.ServicesProvider.PresetsService.SetName(new PresetNameData { GUID = guid, Name = name });
        }

        void UserPreferencesProvider_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IsWavenumberUsed = UserPreferencesProvider.WavelengthUnits == WavelengthUnits.Cm1;
        }
        /// <summary>
        /// Only an OpticalOutput change matters. It rebuilds the displayed rows, schedules a
        /// recent-wavelength entry and refreshes LastSetPresetInfo.
        /// </summary>
        void OutputControlViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(OutputControlViewModel.OpticalOutput))
            {
                JoinOpticalOutputs();
                AddRecentWavelength();
                LastSetPresetInfo = GeneratePresetInfo(OutputControlViewModel.OpticalOutput);
            }
        }

        /// <summary>
        /// Looks only in the local Presets, so a preset just saved on the server shows an empty
        /// name until Presets has been refreshed.
        /// </summary>
        string GeneratePresetInfo(OutputData opticalOutput)
        {
            if (!opticalOutput.IsPreset)
                return string.Empty;
            var preset = Presets.FirstOrDefault(d => d.GUID == opticalOutput.PresetGuid);
            if (preset is null)
                return string.Empty;
            return preset.Name;
        }

        void SetupFromUserPreferences()
        {
            IsWavenumberUsed = UserPreferencesProvider.WavelengthUnits == WavelengthUnits.Cm1;
        }

        /// <summary>
        /// Guards the check-and-modify step in AddWavelengthIfStillTheSameAsync, since several
        /// delayed calls can finish close together.
        /// </summary>
        object _RecentWavelengthsLock { get; } = new object();

        /// <summary>
        /// The output just set goes to the front of RecentWavelengths once it has stayed
        /// unchanged for WaitMinSecondsBeforeAddingWavelengthToRecent; a frozen list is left alone.
        /// </summary>
        void AddRecentWavelength()
        {
            if (FreezeRecentWavelengths)
                return;
            // A snapshot taken now; after the delay it is compared with the output current at that
            // time.
            var current = OutputControlViewModel.GenerateCurrentPreset();
            if (current == null)
                return;
            AddWavelengthIfStillTheSameAsync(TimeSpan.FromSeconds(WaitMinSecondsBeforeAddingWavelengthToRecent), current, false);
        }

        /// <summary>
        /// Same interaction and wavelength (within 1e-6 nm); when the second is a preset too, also
        /// the same saved preset, or both unsaved.
        /// </summary>
        static bool WavelengthDataMatch(PresetData a, WavelengthDataSingleInteraction b)
        {
            // Null on either side never matches.
            if (a == null || b == null)
                return false;
            // Example: 800.0000001 and 800.0000005 differ by 4e-7, which is within the 1e-6
            // tolerance, so they match if the interactions are equal.
            if (a.Interaction != b.Interaction || Math.Abs(a.Wavelength - b.Wavelength) > 1e-6)
                return false;
            // If b is not a PresetData, only interaction and wavelength count; null GUIDs compare
            // as "", so two unsaved entries with equal wavelengths match.
            return !(b is PresetData preset) || (a.GUID ?? "") == (preset.GUID ?? "");
        }

        /// <summary>
        /// An async void method, so callers cannot await it or observe its exceptions. It records
        /// the output only if it still matches the snapshot after the wait, so rapid changes within
        /// the wait leave only values that held still.
        /// </summary>
        async void AddWavelengthIfStillTheSameAsync(TimeSpan waitTime, WavelengthDataSingleInteraction _wavelengthData, bool ignoreIfNotTheSame)
        {
            PresetData wavelengthData;
            // With a zero wait nothing is awaited, so the body runs synchronously inside
            // SetRecentWavelength, before that method changes the output.
            if (waitTime.Ticks > 0)
            {
                await Task.Delay(waitTime);
            }
            lock (_RecentWavelengthsLock)
            {
                wavelengthData = OutputControlViewModel.GenerateCurrentPreset();
                if (wavelengthData == null || !WavelengthDataMatch(wavelengthData, _wavelengthData))
                    return;
                // When called with ignoreIfNotTheSame, saved presets are never added.
                if (ignoreIfNotTheSame && wavelengthData.IsSaved)
                    return;
                // Matches are copied with ToList first so removal does not modify the collection
                // while it is being enumerated; this removes duplicates before the re-insert.
                foreach (var item in RecentWavelengths.Where(x => WavelengthDataMatch(x, wavelengthData)).ToList())
                {
                    RecentWavelengths.Remove(item);
                }
                // Example: at 10 entries with a maximum of 10, the oldest (last) entry is removed,
                // then the new one goes to index 0, leaving 10.
                if (RecentWavelengths.Count == MaxRecentWavelengthToKeep)
                    RecentWavelengths.RemoveAt(RecentWavelengths.Count - 1);
                RecentWavelengths.Insert(0, wavelengthData);
            }
        }

        [PostSharpCommand]
        public ICommand AddCurrentAsPresetCommand { get; private set; }
        [PostSharpCommand]
        public ICommand DeletePresetCommand { get; private set; }
        [PostSharpCommand]
        public ICommand ShowPresetOptionsCommand { get; private set; }


        /// <summary>
        /// Asks for an optional name (empty by default), has the server save the current output,
        /// then refreshes Presets at once rather than waiting for Looper. An error is shown instead
        /// if the server lacks preset support.
        /// </summary>
        async void AddCurrentAsPreset()
        {
            if (ServicesProvider.ServerSupportsPresets)
            {
                var name = await ShowDialogProvider.GetUserInputAsync("Enter name for this preset (optional).", "", "");
                ServicesProvider.PresetsService.SaveCurrent(name);
                UpdatePresetsFromServer();
            }
            else
            {
                await ShowDialogProvider.ShowErrorAsync($"Topas4Server application for {ServicesProvider.SerialNumber} should be updated to use this feature.");
            }
        }

        [LogAspect]
        public void DeletePreset(object _guid)
        {
            {
                string guid = (string)_guid;
                var toDelete = Presets.FirstOrDefault(d => d.GUID == guid);
                if (toDelete != null)
                {
                    Presets.Remove(toDelete);
                    ServicesProvider.PresetsService.Delete(guid);
                }
            }
        }

        [LogAspect]
        public void ShowPresetOptions(object item)
        {
            // Options are offered only for saved presets; other items are ignored.
            if (item is not PresetData preset)
                return;
            if (!preset.IsSaved)
                return;
            popUpControl.showControl(new PresetOptionsView(this, preset));
        }

        [PostSharpCommand]
        public ICommand SetRecentWavelengthCommand { get; private set; }

        [LogAspect]
        public void SetRecentWavelength(object wavelengthData)
        {
            if (wavelengthData is not PresetData preset)
                return;
            if (!FreezeRecentWavelengths && !preset.IsSaved)
            {
                AddWavelengthIfStillTheSameAsync(TimeSpan.Zero, preset, true);
            }
            if (preset.IsSaved)
            {
                OutputControlViewModel.SetPreset(preset);
            }
            else
            {
                OutputControlViewModel.SetWavelength(preset);
            }
        }

        [PostSharpCommand]
        public ICommand ClearRecentWavelengthsCommand { get; private set; }

        [LogAspect]
        public void ClearRecentWavelengths()
        {
            // Clears the list even when FreezeRecentWavelengths is true.
            RecentWavelengths.Clear();
        }

        /// <summary>
        /// Outputs are ordered by key, highest first, formatted, and paired by index with the parts
        /// of the split interaction. Interactions must have at least as many parts as there are
        /// outputs. For keys 2 and 1 with wavelengths x and y and a two-part interaction, the rows
        /// are (x, part0, "1") and (y, part1, "2").
        /// </summary>
        void JoinOpticalOutputs()
        {
            var wavelengths = this.OutputControlViewModel.OpticalOutput.OpticalDeviceOutputs.OrderByDescending(x => x.Key).Select(x => x.Value).ToList();
            var wlsStrings = wavelengths.Select(x => doubleToNiceString.ToNiceString(x, 4, false)).ToList();
            var interactions = InteractionSH.SplitFullInteraction(OutputControlViewModel.OpticalOutput.Interaction);
            // Only the collection updates are posted to the dispatcher; the values are computed on
            // the calling thread.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (interactions.Count == 1)
                {
                    // For a single interaction, the row is rebuilt only when it differs, which
                    // avoids redundant change notifications; the first wavelength is the one with
                    // the highest key.
                    if (OutputTemp.Count != 1 || OutputTemp2.Count != 0 || OutputTemp[0].Item1 != wlsStrings.First() || OutputTemp[0].Item2 != interactions.First())
                    {
                        OutputTemp.Clear();
                        OutputTemp2.Clear();
                        OutputTemp.Add(new Tuple<string, string>(wlsStrings.First(), interactions.First()));
                    }
                }
                else
                {
                    bool recreateOTemp2 = false;
                    // A different row count or any differing wavelength or interaction text forces
                    // a full rebuild of OutputTemp2.
                    if (OutputTemp2.Count != wavelengths.Count)
                        recreateOTemp2 = true;
                    else
                    {
                        for (int i = 0; i < wavelengths.Count; ++i)
                        {
                            if (OutputTemp2[i].Item1 != wlsStrings[i] || OutputTemp2[i].Item2 != interactions[i])
                                recreateOTemp2 = true;
                        }
                    }
                    if (recreateOTemp2)
                    {
                        OutputTemp.Clear();
                        OutputTemp2.Clear();
                        for (int i = 0; i < wavelengths.Count; ++i)
                        {
                            OutputTemp2.Add(new Tuple<string, string, string>(wlsStrings[i], interactions[i], $"{i + 1}"));
                        }
                    }

                }

            }));
        }


        #region IDisposable Support
        bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// A second call does nothing. Disposing stops Looper, detaches both PropertyChanged
        /// handlers and cancels the token source.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Looper?.Dispose();
                    OutputControlViewModel.PropertyChanged -= OutputControlViewModel_PropertyChanged;
                    UserPreferencesProvider.PropertyChanged -= UserPreferencesProvider_PropertyChanged;
                    _refreshingCancellationTokenSource?.Cancel();
                }
                disposedValue = true;
            }
        }

        /// <summary>
        /// Public entry point for disposal; it runs the full managed cleanup.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
