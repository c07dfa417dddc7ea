/*
 * Shows saved motor positions grouped by folder, plus a per-motor move filter, and keeps both in
 * step with the remote saved-positions service reached through ServicesProvider. The constructor
 * fills the filter from the current motors, subscribes to collection and item changes, binds the
 * commands and starts a background loop. Every 5 seconds that loop rebuilds the filter if motor
 * titles changed, then pulls positions and filter from the service. Local edits flow back: a
 * changed position is re-sent with AddNewSavedPosition, and a filter change is sent with
 * SetMotorsToMoveOrNotFilter unless IsRebuilding marks it as part of a rebuild or sync. Save,
 * delete, overwrite and move-to-folder operations refresh afterwards, and Dispose cancels the
 * loop.
 */
using ApplicationInsightsWeaver;
using Mint.Abstractions;
using Mint.Services;
using MoreLinq;
using Newtonsoft.Json;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Xaml;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Utils;

namespace Garlic
{
    public class SavedMotorPositionsViewModel : INotifyPropertyChanged, IDisposable
    {
        #region Telemetry

        /// <summary>
        /// Adds serial number and device model to each telemetry event; if ServicesProvider is
        /// missing, the null-conditional chain stores null values instead of throwing.
        /// </summary>
        [ModifyTelemetry]
        void ModifyTelemetryData(Microsoft.ApplicationInsights.DataContracts.EventTelemetry data)
        {
            data.Properties.Add("SN", this?.ServicesProvider?.SerialNumber);
            data.Properties.Add("Model", this?.ServicesProvider?.DeviceModel);
        }
        #endregion

        #region Property Changed Aspect

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));

        }
        #endregion

        #region Properties

        Utils.FullyObservableCollection<SavedMotorPositionsGroup> _allPositions = new Utils.FullyObservableCollection<SavedMotorPositionsGroup>();

        public Utils.FullyObservableCollection<SavedMotorPositionsGroup> AllPositions
        {
            get => _allPositions;

            set
            {
                if (Equals(AllPositions, value)) return;
                _allPositions = value;
                // AllPositionsFlat is derived from AllPositions, so it is notified together with
                // it.
                OnPropertyChanged(nameof(AllPositionsFlat));
                OnPropertyChanged(nameof(AllPositions));
            }

        }

        /// <summary>
        /// Built anew on every read by concatenating the groups' positions in group order, e.g.
        /// groups holding 2 and 3 positions give one 5-element list.
        /// </summary>
        List<SavedMotorPosition> AllPositionsFlat => AllPositions.SelectMany(x => x.Positions).ToList();


        ServicesProvider _servicesProvider;

        ServicesProvider ServicesProvider
        {
            get => _servicesProvider;

            set
            {
                if (Equals(_servicesProvider, value)) return;
                _servicesProvider = value;
                OnPropertyChanged(nameof(Service));
                OnPropertyChanged(nameof(ServicesProvider));
            }
        }

        /// <summary>
        /// Read through the provider on each access, so a replaced ServicesProvider takes effect at
        /// once; ServicesProvider must be non-null when this is used.
        /// </summary>
        ISavedMotorPositionsService Service => ServicesProvider.SavedMotorPositionsService;

        IAllMotorsViewModel _allMotorsViewModel;

        IAllMotorsViewModel AllMotorsViewModel
        {
            get => _allMotorsViewModel;
            set
            {
                if (Equals(_allMotorsViewModel, value)) return;
                _allMotorsViewModel = value;
                OnPropertyChanged(nameof(AllMotorsViewModel));
            }
        }

        IShowDialog ShowDialogProvider
        {
            get;
        }

        /// <summary>
        /// Created in the constructor before the refresh loop starts; Dispose cancels it, which
        /// ends that loop.
        /// </summary>
        readonly CancellationTokenSource _refreshingCancellationTokenSource;


        /// <summary>
        /// _UpdateFromServer fills this field directly with the first group's name, so that default
        /// does not raise PropertyChanged.
        /// </summary>
        string _CurrentFolderForSavingNewPositions;

        public string CurrentFolderForSavingNewPositions
        {
            get => _CurrentFolderForSavingNewPositions;

            set
            {
                if (string.Equals(_CurrentFolderForSavingNewPositions, value, StringComparison.Ordinal)) return;
                _CurrentFolderForSavingNewPositions = value;
                OnPropertyChanged(nameof(CurrentFolderForSavingNewPositions));
            }
        }

        /// <summary>
        /// Indices of motors that had Move set before the last rebuild; RebuildMotors sets Move on
        /// the fresh entries whose index is listed here.
        /// </summary>
        List<int> _motorsToMoveFilterCache = new List<int>();

        public List<int> MotorsToMoveFilterCache
        {
            get => _motorsToMoveFilterCache;

            set
            {
                if (Equals(MotorsToMoveFilterCache, value)) return;
                _motorsToMoveFilterCache = value;
                OnPropertyChanged(nameof(MotorsToMoveFilterCache));
            }
        }

        bool _useMotorFilterValue;

        /// <summary>
        /// Changes the flag and notifies without sending anything, which lets SyncFilter apply a
        /// value read from the service without sending it straight back.
        /// </summary>
        bool _UseMotorFilter
        {
            get => _useMotorFilterValue;

            set
            {
                if (_useMotorFilterValue == value) return;
                _useMotorFilterValue = value;
                OnPropertyChanged(nameof(UseMotorFilter));
                OnPropertyChanged(nameof(_UseMotorFilter));
            }
        }

        public bool UseMotorFilter
        {
            get => _UseMotorFilter;

            // Only a real change is sent to the service, but UseMotorFilter is notified even when
            // the value is unchanged.
            set
            {
                if (value != _UseMotorFilter)
                {
                    _UseMotorFilter = value;
                    SendFilterToServer();
                }

                OnPropertyChanged(nameof(UseMotorFilter));
            }
        }

        #endregion

        #region motors filter

        /// <summary>
        /// true if filter is active (positions for motors set to true will be moved, regardless of their selection in the overview)
        /// </summary>



        FullyObservableCollection<MoveMotorOrNotFilter> _motorsToMoveFilter = new FullyObservableCollection<MoveMotorOrNotFilter>();

        /// <summary>
        /// All motors in the device and upadted move states (true if motor is to be moved)
        /// </summary> 
        public FullyObservableCollection<MoveMotorOrNotFilter> MotorsToMoveFilter
        {
            get => _motorsToMoveFilter;

            private set
            {
                if (Equals(MotorsToMoveFilter, value))
                    return;
                _motorsToMoveFilter = value;
                OnPropertyChanged(nameof(MotorsToMoveFilter));
            }
        }


        /// <summary>
        /// Replaces every filter entry with a fresh one per motor in AllMotorsViewModel, then sets
        /// Move for cached indices; e.g. cache [1,3] with motors 0 to 3 sets Move on entries 1 and
        /// 3 only. IsRebuilding stays set across the Clear, AddRange and Move changes so none of
        /// them reaches SendFilterToServer.
        /// </summary>
        void RebuildMotors()
        {
            IsRebuilding = true;
            MotorsToMoveFilter.Clear();
            MotorsToMoveFilter.AddRange(AllMotorsViewModel.Motors.Select(x => new MoveMotorOrNotFilter(x.Motor.Index, x.Motor.Title)));

            foreach (var item in MotorsToMoveFilter)
            {
                if (MotorsToMoveFilterCache.Contains(item.Index))
                    item.Move = true;
            }

            IsRebuilding = false;

        }
        #endregion

        #region events on changes
        /// <summary>
        /// Wires each added group so a rename and any edit to its positions are handled, and
        /// unwires removed groups so they stop sending.
        /// </summary>
        void AllPositions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (SavedMotorPositionsGroup item in e.NewItems)
                {
                    item.PropertyChanged += G_PropertyChanged;
                    item.Positions.ItemPropertyChanged += Positions_ItemPropertyChanged;
                }
            if (e.OldItems != null)
                foreach (SavedMotorPositionsGroup item in e.OldItems)
                {
                    item.PropertyChanged -= G_PropertyChanged;
                    item.Positions.ItemPropertyChanged -= Positions_ItemPropertyChanged;
                }

        }

        void MotorsFilter_ItemChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            SendFilterToServer();
        }

        void MotorsFilter_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SendFilterToServer();

        }

        /// <summary>
        /// Sends the complete filter, every entry plus the enabled flag, rather than just the
        /// change. It does nothing while a rebuild or sync is running, and a failed send is only
        /// traced.
        /// </summary>
        void SendFilterToServer()
        {

            if (IsRebuilding)
                return;

            Trace.WriteLine("Sending motors filter to server");

            var filter = new MoveMotorFilterInfo();
            MotorsToMoveFilter.ForEach(f =>
            {
                filter.MoveMotorOrNotFilters.Add(f);
            });
            filter.IsFilterEnabled = UseMotorFilter;
            try
            {
                Service.SetMotorsToMoveOrNotFilter(filter);
            }
            catch (Exception x)
            {
                Trace.WriteLine("Sending motors filter information to server failed: " + x.Message);
            }
        }

        /// <summary>
        /// e.CollectionIndex locates the changed position in the sending group's collection; the
        /// whole position is then sent again with AddNewSavedPosition, and any failure is ignored.
        /// </summary>
        void Positions_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {

            Trace.WriteLine("item property changed");
            var item = (sender as FullyObservableCollection<SavedMotorPosition>)[e.CollectionIndex];


            Trace.WriteLine("sending position to server");
            try
            {

                Service.AddNewSavedPosition(item);
            }
            catch (Exception)
            {


            }
        }

        void G_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {

            Trace.WriteLine("group property changed");
            var group = (SavedMotorPositionsGroup)sender;

            // Only a Name change matters: the new name is copied into Folder on every position of
            // the group, because positions are grouped by Folder.
            if (e.PropertyName == nameof(SavedMotorPositionsGroup.Name))
            {

                foreach (var pos in group.Positions)
                {
                    pos.Folder = group.Name;
                }
            }
        }


        #endregion

        #region commands



        [PostSharpCommand]
        public ICommand SetSelectedPositionCommand { get; private set; }

        /// <summary>
        /// With the filter on, motors are driven locally: each motor whose entry has Move and
        /// exists in AllMotorsViewModel gets its target from the position, in units or steps per
        /// UsePositionsInUnits. E.g. Move on motors 1 and 2 with steps {1:100, 3:50} sets motor 1
        /// to 100 and leaves motors 2 and 3 alone. With the filter off, the service moves the
        /// position by GUID.
        /// </summary>
        public void SetSelectedPosition(object position)
        {

            if (!(position is SavedMotorPosition))
                return;
            var pos = (SavedMotorPosition)position;
            if (UseMotorFilter)
            {

                foreach (var item in MotorsToMoveFilter.Where(x => x.Move))
                {
                    var motor = AllMotorsViewModel.Motors.FirstOrDefault(x => x.Motor.Index == item.Index);
                    if (motor != null)
                    {
                        if (pos.UsePositionsInUnits)
                        {
                            if (pos.MotorPositionsUnits.TryGetValue(item.Index, out double units))
                            {
                                motor.Motor.TargetPositionInUnits = units;

                            }
                        }
                        else if (pos.MotorPositions.TryGetValue(item.Index, out int steps))
                        {
                            motor.Motor.TargetPosition = steps;
                        }
                    }
                }


            }
            else
            {
                try
                {
                    Service.MoveMotorsToPosition(pos.GUID);
                }
                catch
                { }
            }

        }

        [PostSharpCommand]
        public ICommand DeleteSelectedPositionCommand { get; private set; }

        /// <summary>
        /// Ignores a non-position argument; deletes by GUID and refreshes even if the delete
        /// failed.
        /// </summary>
        public void DeleteSelectedPosition(object position)
        {

            if (!(position is SavedMotorPosition))
                return;
            var pos = (SavedMotorPosition)position;
            try
            {
                Service.DeleteSavedPosition(pos.GUID);
            }
            catch
            { }
            _UpdateFromServer();
        }

        [PostSharpCommand]
        public ICommand DeleteSelectedGroupCommand { get; private set; }

        /// <summary>
        /// Nothing is deleted unless the user confirms. Each position is deleted separately so one
        /// failure does not stop the rest, and the list is refreshed once at the end.
        /// </summary>
        public async void DeleteSelectedGroupAsync(object group)
        {
            if (!(group is SavedMotorPositionsGroup))
                return;
            var mpg = (SavedMotorPositionsGroup)group;
            if (await ShowDialogProvider.AskForConfirmationAsync($"Delete all positions in group {mpg.Name}?", ""))
            {
                foreach (var pos in mpg.Positions)
                {
                    try
                    {
                        Service.DeleteSavedPosition(pos.GUID);
                    }
                    catch
                    { }
                }

                _UpdateFromServer();
            }


        }


        [PostSharpCommand]
        public ICommand SaveCurrentPositionCommand { get; private set; }

        /// <summary>
        /// A null, empty or whitespace name cancels. The service stores the current motor positions
        /// under CurrentFolderForSavingNewPositions, which is still null if no refresh has set it
        /// yet.
        /// </summary>
        public async void SaveCurrentPositionAsync()
        {
            var name = await ShowDialogProvider.GetUserInputAsync("Enter position name", defaultText: "Unititled");
            if (string.IsNullOrWhiteSpace(name))
                return;
            try
            {
                Service.AddCurrentPositionAsSaved(new SmallSavedMotorPosition() { Name = name, Folder = CurrentFolderForSavingNewPositions });
            }
            catch
            { }

            _UpdateFromServer();
        }
        [PostSharpCommand]
        public ICommand UpdateCurrentSelectionToCurrentPositionsCommand { get; private set; }

        /// <summary>
        /// Overwrites by deleting the saved entry and adding the current positions under the same
        /// name and folder. If the delete throws, nothing is added and no refresh runs, so the old
        /// entry is never duplicated.
        /// </summary>
        public void UpdateCurrentSelectionToCurrentPositions(object position)
        {

            if (!(position is SavedMotorPosition))
                return;
            var pos = (SavedMotorPosition)position;
            try
            {
                Service.DeleteSavedPosition(pos.GUID);
            }
            catch
            {
                return;
            }
            try
            {
                Service.AddCurrentPositionAsSaved(new SmallSavedMotorPosition() { Name = pos.Name, Folder = pos.Folder });
            }
            catch
            { }

            _UpdateFromServer();
        }

        [PostSharpCommand]
        public ICommand ShowMotorsFilterSelectorCommand { get; private set; }

        public void ShowMotorsFilterSelector()
        {
            // The popup view gets this instance as DataContext, so it edits the same
            // MotorsToMoveFilter and UseMotorFilter the commands use.
            popUpControl.showControl(new SavedMotorPositionsFilterView() { DataContext = this });
        }

        [PostSharpCommand]
        public ICommand SetFilterAllTrueCommand { get; private set; }
        /// <summary>
        /// Only flips Move on each entry; no explicit send happens here, so any upload relies on
        /// the filter's item-change handler.
        /// </summary>
        public void SetFilterAllTrue()
        {
            foreach (var item in MotorsToMoveFilter)
            {
                item.Move = true;
            }
        }

        [PostSharpCommand]
        public ICommand SetFilterAllFalseCommand { get; private set; }

        public void SetFilterAllFalse()
        {
            foreach (var item in MotorsToMoveFilter)
            {
                item.Move = false;
            }
        }

        #endregion
        /// <summary>
        /// Sends a deep copy carrying the new folder and leaves positionOld untouched with no
        /// delete issued; the refresh then shows whatever the service stores.
        /// </summary>
        internal void MoveSavedPositionToAnotherFolder(SavedMotorPosition positionOld, string newFolder)
        {
            SavedMotorPosition sp = positionOld.DeepCopy();
            sp.Folder = newFolder;

            try
            {
                Service.AddNewSavedPosition(sp);

            }
            catch (Exception)
            {

            }

            _UpdateFromServer();
        }

        /// <summary>
        /// Set while _UpdateFromServer runs so that a call arriving during a refresh returns at
        /// once instead of syncing twice.
        /// </summary>
        private bool IsUpdatingPositions = false;

        private bool IsRebuilding = false;

        /// <summary>
        /// Does nothing unless connected. Positions and filter are fetched separately, and a failed
        /// or null fetch leaves that part of the view as it was. The finally block clears the guard
        /// even if a sync throws.
        /// </summary>
        void _UpdateFromServer()
        {
            if (IsUpdatingPositions)
                return;
            IsUpdatingPositions = true;
            try
            {

            if (ServicesProvider.IsConnected)
            {
                List<SavedMotorPosition> allpositions = null;
                try
                {
                    allpositions = Service.GetAllSavedPostions();

                }
                catch (Exception)
                { }
                if (allpositions != null)
                {
                    SyncPositions(allpositions);

                    if (CurrentFolderForSavingNewPositions == null && AllPositions.Count > 0)
                        _CurrentFolderForSavingNewPositions = AllPositions.First().Name;


                }
                MoveMotorFilterInfo filter = null;
                try
                {
                    filter = Service.GetMotorsToMoveOrNotFilter();

                }
                catch (Exception)
                { }
                if (filter != null)
                {
                    SyncFilter(filter);
                }
            }
            }
            finally
            {
                IsUpdatingPositions = false;
            }
        }

        /// <summary>
        /// Applies the service's enabled flag without re-sending it, then matches entries by Index
        /// and copies Move from the service's entries. Local motors the service does not list are
        /// appended, so e.g. local motors 0, 1, 2 against service entries 0 and 1 update 0 and 1
        /// and append 2. The motors query is deferred and runs at AddRange, reading only
        /// AllMotorsViewModel and the service list.
        /// </summary>
        void SyncFilter(MoveMotorFilterInfo filter)
        {

            IsRebuilding = true;

            _UseMotorFilter = filter.IsFilterEnabled;

            var motors = AllMotorsViewModel.Motors.Select(x => new MoveMotorOrNotFilter(x.Motor.Index, x.Motor.Title)).ExceptBy(filter.MoveMotorOrNotFilters, x => x.Index);

            MotorsToMoveFilter.UpdateCollectionDispatch(filter.MoveMotorOrNotFilters, x => x, (x, y) => x.Index == y.Index, null, (x, y) => { x.Move = y.Move; });
            MotorsToMoveFilter.AddRange(motors);

            IsRebuilding = false;
        }

        /// <summary>
        /// Groups come from the distinct Folder values and are matched by name; positions in each
        /// group are then matched by GUID, and Transfer copies data onto existing objects. E.g. A
        /// and B in "X" plus C in "Y" yield groups X {A, B} and Y {C}.
        /// </summary>
        void SyncPositions(List<SavedMotorPosition> allPositions)
        {

            var folders = allPositions.Select(x => x.Folder).Distinct().ToList();
            AllPositions.UpdateCollectionDispatch(folders, x => new SavedMotorPositionsGroup(x), (x, y) => x.Name == y);

            foreach (var folder in AllPositions)
            {
                var positionsInFolder = allPositions.Where(x => x.Folder == folder.Name).ToList();
                folder.Positions.UpdateCollectionDispatch(positionsInFolder, x => x, (x, y) => x.GUID == y.GUID, null, (x, y) => { x.Transfer(y); });

            }

        }

        /// <summary>
        /// The first refresh runs only after the first 5 s delay. Cancelling makes Task.Delay throw
        /// TaskCanceledException, which ends the loop; other errors are traced and the loop carries
        /// on.
        /// </summary>
        async Task StartRefreshingAsync(CancellationToken cancellationToken)
        {

            int updateEveryMs = 5000;
            string lastMotorNames = "";
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(updateEveryMs, cancellationToken);
                try
                {
                    // Motor titles joined by spaces act as a change signature; the first pass
                    // differs from the empty start value unless there are no motors, so the filter
                    // is rebuilt once at startup.
                    var motorsnames = string.Join(" ", AllMotorsViewModel.Motors.Select(x => x.Motor.Title));
                    if (lastMotorNames != motorsnames)
                    {
                        var motorsSelected = MotorsToMoveFilter.Where(x => x.Move).Select(y => y.Index).ToList();
                        // An all-false selection does not overwrite the cache, so the previous
                        // choice survives a rebuild; e.g. Move on 2 and 4 stores [2, 4].
                        if (motorsSelected.Count > 0)
                        {

                            MotorsToMoveFilterCache = motorsSelected;
                        }
                        RebuildMotors();
                    }
                    lastMotorNames = motorsnames;

                    _UpdateFromServer();
                }
                catch (Exception x)
                {
                    Trace.WriteLine("Updating saved motor positions state failed with exception: " + x.Message);
                }
            }
        }

        /// <summary>
        /// A second call does nothing; disposing only cancels the refresh loop.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _refreshingCancellationTokenSource?.Cancel();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
        }
        bool disposedValue = false;

        /// <summary>
        /// AllMotorsViewModel must be set before RebuildMotors reads it, and the filter is filled
        /// before its handlers are attached. The token source exists before Task.Run reads it, and
        /// no refresh runs here, so data first arrives on the loop's first tick.
        /// </summary>
        public SavedMotorPositionsViewModel(ServicesProvider servicesProvider, IAllMotorsViewModel allMotorsViewModel, IShowDialog showDialogProvider)
        {
            ServicesProvider = servicesProvider;
            AllMotorsViewModel = allMotorsViewModel;
            ShowDialogProvider = showDialogProvider;
            RebuildMotors();
            AllPositions.CollectionChanged += AllPositions_CollectionChanged;
            MotorsToMoveFilter.CollectionChanged += MotorsFilter_CollectionChanged;
            MotorsToMoveFilter.ItemPropertyChanged += MotorsFilter_ItemChanged;
            PostSharpCommandBinder.BindCommands(this);
            _refreshingCancellationTokenSource = new CancellationTokenSource();
            Task.Run(async () =>
            {
                try
                {
                    await StartRefreshingAsync(_refreshingCancellationTokenSource.Token);
                }
                catch (TaskCanceledException)
                { }
            });
        }
    }
}
