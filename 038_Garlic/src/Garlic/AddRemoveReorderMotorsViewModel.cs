/*
 * Lets a user edit a device's motor and motor-board configuration, held as one
 * HardwareConfiguration, and send it back to the device. The configuration is downloaded when the
 * services provider is or becomes connected, and can also be loaded from a JSON file or from the
 * motors file inside a zipped server configuration. Toolbar commands add, duplicate, delete and
 * reorder motors and assign network addresses to Eth boards. These commands change HardwareConf in
 * place and then raise change notifications so bound views refresh. Saving writes indented JSON,
 * and sending uploads the configuration only after a confirmation and a passing sanity check.
 */
namespace Garlic
{
    using Mint.Configuration;
    using PostSharp.Patterns.Xaml;
    using SimpleMvvmToolkit;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Windows.Data;
    using System.Windows.Input;
    using Utils;
    using Mint.Abstractions.Services;
    using Newtonsoft.Json;
    using System.Collections.ObjectModel;
    using System.Globalization;

    public class AddRemoveReorderMotorsViewModel : INotifyPropertyChanged, IDisposable
    {
        #region Fields

        /// <summary>
        /// Starts as an empty configuration so bindings have an object before any download; Setup
        /// returns early while disconnected, and then this value stays.
        /// </summary>
        private HardwareConfiguration hardwareConf = new HardwareConfiguration();
        private CollectionViewSource motorsViewSource;
        private CollectionViewSource motorBoardsViewSource;
        private MotorConfiguration selectedMotor;
        private bool isEditingEnabled = false;
        /// <summary>
        /// Backing value for the selected row position; it may be -1 or past the end, and then
        /// SelectedMotor is null.
        /// </summary>
        private int selectedMotorIndex = 0;

        #endregion Fields

        #region Constructors

        public AddRemoveReorderMotorsViewModel(ServicesProvider servicesProvider, IShowDialog showDialogProvider)
        {
            // Services is subscribed before Setup runs, so a connection made after construction
            // still triggers a download through ServicesProvider_PropertyChanged.
            PostSharpCommandBinder.BindCommands(this);
            Services = servicesProvider;
            ShowDialog = showDialogProvider;
            Services.PropertyChanged += ServicesProvider_PropertyChanged;
            Setup();
        }

        #endregion Constructors

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        #endregion Events

        #region Properties

        public ServicesProvider Services { get; }
        public IShowDialog ShowDialog { get; }

        public HardwareConfiguration HardwareConf
        {
            get { return hardwareConf; }
            private set { if (Equals(hardwareConf, value)) return; hardwareConf = value; OnPropertyChanged(); }
        }

        public CollectionViewSource MotorsViewSource
        {
            get { return motorsViewSource; }
            set { if (Equals(motorsViewSource, value)) return; motorsViewSource = value; OnPropertyChanged(); }
        }

        public CollectionViewSource MotorBoardsViewSource
        {
            get { return motorBoardsViewSource; }
            set { if (Equals(motorBoardsViewSource, value)) return; motorBoardsViewSource = value; OnPropertyChanged(); }
        }

        public MotorConfiguration SelectedMotor
        {
            get { return selectedMotor; }
            set
            {
                selectedMotor = value; OnPropertyChanged();
            }
        }

        public bool IsEditingEnabled
        {
            get { return isEditingEnabled; }
            private set { if (isEditingEnabled == value) return; isEditingEnabled = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Raises change notifications for both the public SelectedMotorIndex name and this private
        /// name on every assignment, even when the value is unchanged.
        /// </summary>
        private int _SelectedMotorIndex
        {
            get { return selectedMotorIndex; }
            set
            {
                selectedMotorIndex = value; OnPropertyChanged(nameof(SelectedMotorIndex)); OnPropertyChanged();
            }
        }

        public int SelectedMotorIndex
        {
            get
            {
                return _SelectedMotorIndex;
            }
            // Keeps SelectedMotor in step with the position: for example, with three motors, 1
            // selects the second motor, while -1 or 3 gives null.
            set
            {
                _SelectedMotorIndex = value;
                if (value >= 0 && value < HardwareConf.Motors.Count)
                    SelectedMotor = HardwareConf.Motors[value];
                else
                    SelectedMotor = null;
                OnPropertyChanged();
            }
        }

        #endregion Properties

        #region Setup

        /// <summary>
        /// Only a change to IsConnected that leaves the provider connected reloads; editing is
        /// switched off first, so after a reconnect the user must confirm again before editing the
        /// freshly downloaded data.
        /// </summary>
        private void ServicesProvider_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ServicesProvider.IsConnected) && Services.IsConnected)
            {
                IsEditingEnabled = false;
                Setup();
            }
        }

        /// <summary>
        /// Replaces the whole configuration with the device's copy, which discards any unsent local
        /// edits; a failed download yields an empty configuration rather than keeping the old one.
        /// </summary>
        private void Setup()
        {
            if (!Services.IsConnected)
                return;
            var conf = Utils.RestClientUtils.TryDownloadJsonAsStreamAndDeserialize<HardwareConfiguration>(Services.GeneralInformationService.GetHardwareConfiguration);
            if (conf == null)
                conf = new HardwareConfiguration();
            SetHardwareConf(conf);
        }

        /// <summary>
        /// New CollectionViewSource objects are created instead of refreshing the old ones, because
        /// the view sources point at the lists of the previous configuration object.
        /// </summary>
        private void SetHardwareConf(HardwareConfiguration conf)
        {
            HardwareConf = conf;
            MotorsViewSource = new CollectionViewSource { Source = HardwareConf.Motors };
            MotorBoardsViewSource = new CollectionViewSource { Source = HardwareConf.MotorBoards };
        }

        #endregion Setup

        #region Unsorted Helpers

        [PostSharpCommand]
        public ICommand CheckConfigurationSanityCommand { get; private set; }

        /// <summary>
        /// An empty or whitespace result from the checker counts as passing; any other text is
        /// shown as the failure reason.
        /// </summary>
        public void CheckConfigurationSanity()
        {
            string reason = new MotorConfigurationChecker().CheckSanity(HardwareConf);
            if (string.IsNullOrWhiteSpace(reason))
                ShowDialog.ShowInformationAsync("No errors found.", "");
            else
                ShowDialog.ShowInformationAsync($"Sanity check failed: ", reason);
        }

        #endregion Unsorted Helpers

        #region New Motor

        /// <summary>
        /// Holds the motors parsed from a zip file, so the selection window can pick from them
        /// before they are copied into HardwareConf.
        /// </summary>
        public ObservableCollection<MotorConfiguration> NewMotors { get; } = new ObservableCollection<MotorConfiguration>();

        int newMotorsBoardIndex = 0;

        private int _NewMotorsBoardIndex
        {
            get { return newMotorsBoardIndex; }
            set
            {
                if (newMotorsBoardIndex == value)
                    return;
                newMotorsBoardIndex = value; OnPropertyChanged(nameof(NewMotorsBoardIndex)); OnPropertyChanged();
            }
        }

        /// <summary>
        /// Writes the chosen board index into every motor in NewMotors, so any of them added later
        /// lands on that board; the equality check skips the loop when the value is unchanged.
        /// </summary>
        public int NewMotorsBoardIndex
        {
            get { return _NewMotorsBoardIndex; }
            set
            {
                if (NewMotorsBoardIndex == value)
                    return;
                foreach (var motor in NewMotors)
                    // set board index for all motors from zip dialog
                    motor.MotorBoardIndex = value;
                _NewMotorsBoardIndex = value; OnPropertyChanged();
            }
        }

        [PostSharpCommand]
        public ICommand AddMotorsFromZipCommand { get; private set; }

        /// <summary>
        /// Only the motors file inside the chosen zip is parsed, and NewMotors is replaced, not
        /// extended. The selection window gets this object as DataContext, so its AddMotor and
        /// NewMotorsBoardIndex bindings work on this configuration.
        /// </summary>
        public void AddMotorsFromZip()
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "zipped Topas4 server conf|*_Configuration.zip;",
                Multiselect = false,
                CheckPathExists = true
            };
            bool? result = openFileDialog.ShowDialog();
            if (result != true)
                return;
            var file = openFileDialog.FileName;
            if (file is null)
                return;
            var newFileConf = SelfHostedServer.ParseSingleJsonFile<Mint.Configuration.HardwareConfiguration>(openFileDialog.FileName, Mint.Configuration.ConfigurationFileNames.Motors);

            NewMotors.Clear();
            foreach (var motor in newFileConf.Motors)
                NewMotors.Add(motor);
            var win = new SimpleMetroWindow(new SelectMotorView() { DataContext = this });
            win.Show();
            win.Topmost = true;
            win.Activate();
            return;
        }

        [PostSharpCommand]
        public ICommand AddMotorCommand { get; private set; }

        /// <summary>
        /// The parameter comes from the view as an object; anything other than a MotorConfiguration
        /// is ignored. The motor is cloned before it is added, so later edits in HardwareConf do
        /// not change the entry still listed in NewMotors.
        /// </summary>
        public void AddMotor(object motorObj)
        {
            var orgMotor = motorObj as MotorConfiguration;
            if (orgMotor == null)
                return;
            var motor = DuplicateMotorWithCorrectType(orgMotor);
            HardwareConf.Motors.Add(motor as MotorConfiguration);
            // The view sources are rebuilt so the added motor appears in the bound lists.
            MotorsViewSource = new CollectionViewSource { Source = HardwareConf.Motors };
            MotorBoardsViewSource = new CollectionViewSource { Source = HardwareConf.MotorBoards };
        }

        #endregion New Motor

        #region Toolbar

        [PostSharpCommand(ExecuteMethod = nameof(AddRemoveReorderMotors_RelaodConfFromDevice))]
        public ICommand RelaodConfFromDeviceCommand { get; private set; }

        public void AddRemoveReorderMotors_RelaodConfFromDevice()
        {
            Setup();
        }

        [PostSharpCommand]
        public ICommand EnableEditingCommand { get; private set; }

        /// <summary>
        /// Setup runs after the confirmation, so editing always starts from the device's current
        /// configuration and any earlier local changes are dropped.
        /// </summary>
        public async void EnableEditingAsync()
        {
            bool result = await this.ShowDialog.AskForConfirmationAsync(
                "Any changes to motors configuration outside of this control from now on will be lost when you'll click \"Send to device button\". Continue?",
                "To discard your changes and get up-to-date motors configuration press \"Reload from device\" button.");
            if (!result)
                return;
            Setup();
            IsEditingEnabled = true;
        }

        [PostSharpCommand]
        public ICommand LoadFromFileCommand { get; private set; }

        /// <summary>
        /// Cancelling, a missing file or a failed deserialization leaves the current configuration
        /// untouched; the deserializer helper reports parse errors to the user.
        /// </summary>
        public async void LoadFromFileAsync()
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "MotorsConfiguration|*.json;",
                Multiselect = false,
                CheckPathExists = true
            };
            bool? result = openFileDialog.ShowDialog();
            if (result != true)
                return;
            var file = openFileDialog.FileName;
            if (file is null)
                return;

            if (!File.Exists(file))
                return;
            var newHardwareConf = await GlobalStuff.DeserializeObjectShowUserErrorAsync<HardwareConfiguration>(File.ReadAllText(file));
            if (newHardwareConf is null)
                return;

            SetHardwareConf(newHardwareConf);
        }

        [PostSharpCommand(ExecuteMethod = nameof(SaveToFileCommandAsync))]
        public ICommand SaveToFileCommand { get; private set; }

        /// <summary>
        /// Saves the whole HardwareConf, boards included, as indented JSON; the file filter and
        /// default name are passed to the shared save helper.
        /// </summary>
        public async void SaveToFileCommandAsync()
        {
            string toBeSaved = JsonConvert.SerializeObject(HardwareConf, Newtonsoft.Json.Formatting.Indented);
            await GlobalStuff.SaveSomethingToFileAsync("MotorsConfiguration|*.json;", "MotorsConfiguration", toBeSaved);
        }

        [PostSharpCommand]
        public ICommand SendChangesToServerCommand { get; private set; }

        /// <summary>
        /// Order matters: confirmation first, then the sanity check, then the upload. A
        /// configuration that fails the check is never sent.
        /// </summary>
        public async void SendChangesToServerAsync()
        {
            var answer = await ShowDialog.AskForConfirmationAsync(
                $"Do you want to overwrite motors configuration for device {Services?.SerialNumber}?", "");

            if (!answer)
                return;
            string sanity = new MotorConfigurationChecker().CheckSanity(HardwareConf);
            if (string.IsNullOrWhiteSpace(sanity))
            {
                try
                {
                    // The configuration is sent as compact UTF-8 JSON in a memory stream; a
                    // non-blank string returned by the service is treated as the device's error
                    // message.
                    var res = Services.GeneralInformationService.SetHardwareConfiguration(new MemoryStream(Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(HardwareConf))));
                    if (!string.IsNullOrWhiteSpace(res))
                    {
                        System.Diagnostics.Trace.WriteLine("error while updating device hardware configuration: " + res);
                        await ShowDialog.ShowErrorAsync("Error while updating device: " + res);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Utils.exceptionLogger.logException(ex);
                    await ShowDialog.ShowErrorAsync("Error while updating device: " + ex.Message);
                    return;
                }
            }
            else
            {
                await ShowDialog.ShowErrorAsync("Sanity check for configuration failed. New configuration won't be uploaded. " + sanity);
                return;
            }
        }

        [PostSharpCommand]
        public ICommand MoveMotorUpCommand { get; private set; }

        /// <summary>
        /// Moving up swaps the selected motor with the one before it; at the top of the list
        /// MoveMotor does nothing. SignalChangesToView keeps the same motor selected at its new
        /// position.
        /// </summary>
        public void MoveMotorUp()
        {
            if (SelectedMotor == null)
                return;
            MoveMotor(SelectedMotor, true, false);
            SignalChangesToView();
        }

        [PostSharpCommand]
        public ICommand MoveMotorDownCommand { get; private set; }

        public void MoveMotorDown()
        {
            if (SelectedMotor == null)
                return;
            MoveMotor(SelectedMotor, false, false);
            SignalChangesToView();
        }

        [PostSharpCommand]
        public ICommand SetAddressesForEthMotorBoardsCommand { get; private set; }

        /// <summary>
        /// Counts only boards that carry at least one Eth_V0 motor, so boards used only by other
        /// hardware types are neither expected nor reported.
        /// </summary>
        public void SetAddressesForEthMotorBoards()
        {
            string mySN = Services.SerialNumber;
            int countMotorBoards = HardwareConf.MotorBoards
                .Where(d => HardwareConf.Motors
                    .Any(s => s.MotorBoardIndex == d.Index && s.HardwareType == MotorsHardwareType.Eth_V0)).Count();
            if (countMotorBoards == 0)
            {
                this.ShowDialog.ShowErrorAsync("This OPA configuration does not contain any Eth motor boards. No changes will be made.");
                return;
            }
            // Discovery passes 500 to the finder, drops peers without an address, and keeps only
            // boards whose name starts with this device's serial number followed by "_B_".
            var possibleBoardIPAddresses = EthMotorBoardFinder.FindPossibleBoardIPAddresses();
            var peers = UdpLocatorV2.UdpServiceFinder
                .Find(
                    new EthMotorBoardPeerDescription(),
                    possibleBoardIPAddresses,
                    500)
                .Where(d => d.Address != null)
                .ToList()
                .Where(d => d.BoardName.StartsWith(mySN + "_B_"))
                .ToList();
            int setAddressesFor = 0;
            foreach (var peer in peers)
            {
                int index;
                // The text after the prefix must be the board index: for serial P21435, the name
                // P21435_B_2 gives index 2, and that address is written to the board with Index 2.
                if (!int.TryParse(peer.BoardName.Substring((mySN + "_B_").Length), out index))
                    this.ShowDialog.ShowErrorAsync("Invalid board name " + peer.BoardName + ". Board name should look like P21435_B_2 where 2 is index of the board in OPA configuration. Adjust indexes of motor boards in OPA configuration or rename Eth motor board.");
                else
                {
                    var res = HardwareConf.MotorBoards
                        .FirstOrDefault(d => d.Index == index);
                    if (res == null)
                        this.ShowDialog.ShowErrorAsync("Board with index " + index.ToString() + " has been found at " + peer.Address.ToString() +
                            " but no such board in OPA configuration.");
                    else
                    {
                        res.Address = peer.Address.ToString();
                        setAddressesFor++;
                    }
                }
            }
            // The outcome compares updated boards with expected boards. For example, 2 of 3 gives
            // a partial-result message, 0 gives "No changes", and 3 of 3 gives success.
            if (setAddressesFor == 0)
            {
                this.ShowDialog.ShowErrorAsync("No changes have been made.");
            }
            else
            if (setAddressesFor < countMotorBoards)
            {
                this.ShowDialog.ShowErrorAsync("Set addresses for " + setAddressesFor.ToString() + $" out of {countMotorBoards} boards in OPA config.");
            }
            else
            {
                this.ShowDialog.ShowInformationAsync("Successfully set addresses for all Eth motor boards in config.", "");
            }
            // Board addresses are changed in place, so the existing view is refreshed instead of
            // replaced.
            MotorBoardsViewSource.View.Refresh();
        }

        #endregion Toolbar

        #region Motors

        /// <summary>
        /// A JSON round trip to the motor's runtime type keeps derived types such as
        /// PiezoMotorConfiguration and their extra fields. The result is a new object graph, so
        /// editing the copy leaves the source motor unchanged.
        /// </summary>
        private object DuplicateMotorWithCorrectType(MotorConfiguration motor)
        {
            return JsonConvert.DeserializeObject(JsonConvert.SerializeObject(motor), motor.GetType());
        }

        [PostSharpCommand]
        public ICommand AddPiezoDirectVoltageMotorCommand { get; private set; }

        [PostSharpCommand]
        public ICommand AddPiezoSlipStickMotorCommand { get; private set; }

        public void AddPiezoDirectVoltageMotor()
        {
            var piezoType = PiezoMotorTypeEnum.DirectControl;
            // 2^16 - 1 = 65535 is the maximal position given to direct-voltage piezo motors.
            int maxPos = (int)(Math.Pow(2, 16) - 1);
            _AddPiezoMotor(piezoType, maxPos);
        }

        public void AddPiezoSlipStickMotor()
        {
            var piezoType = PiezoMotorTypeEnum.SlipStick;
            // 2^20 - 1 = 1048575 is the maximal position given to slip-stick piezo motors.
            int maxPos = (int)(Math.Pow(2, 20) - 1);
            _AddPiezoMotor(piezoType, maxPos);
        }

        /// <summary>
        /// Finds a board for the new motor. If a Piezo_V0 motor already exists, its board is
        /// reused. Otherwise the board address is "B" plus the index of the board holding the first
        /// Eth_V0 motor, or "B?" if there is none; a board with that address is reused, or a new
        /// one is created.
        /// </summary>
        private void _AddPiezoMotor(PiezoMotorTypeEnum piezoType, int maxPos)
        {
            int boardIndex = -1;
            var isThereAnyExistingEthMotor = HardwareConf.Motors.FirstOrDefault(d => d.HardwareType == MotorsHardwareType.Piezo_V0);
            if (isThereAnyExistingEthMotor == null)
            {
                var firstEthMotorBoard = HardwareConf.MotorBoards.FirstOrDefault(d => d.Index == (HardwareConf.Motors.FirstOrDefault(s => s.HardwareType == MotorsHardwareType.Eth_V0)?.MotorBoardIndex ?? -1));
                var ip = "B" + (firstEthMotorBoard?.Index.ToString(CultureInfo.InvariantCulture) ?? "?");
                if (!HardwareConf.MotorBoards.Any(d => d.Address == ip))
                {
                    // A new board gets the highest board index plus one: with boards 0 and 1 it
                    // becomes 2, and with no boards -1 + 1 gives 0.
                    boardIndex = HardwareConf.MotorBoards.Select(x => x.Index).DefaultIfEmpty(-1).Max() + 1;
                    var newMotorBoardConfiguration = new MotorBoardConfiguration()
                    {
                        Address = ip,
                        Index = boardIndex
                    };
                    HardwareConf.MotorBoards.Add(newMotorBoardConfiguration);
                }
                else
                    boardIndex = HardwareConf.MotorBoards.First(d => d.Address == ip).Index;
            }
            else
            {
                boardIndex = isThereAnyExistingEthMotor.MotorBoardIndex;
            }

            var newPiezoMotor = new PiezoMotorConfiguration()
            {
                Title = "New Motor",
                Acceleration = 100,
                Affix = 0,
                BacklashCompensationSize = 0,
                Current = 1,
                CurrentDecreaseFactor = 0,
                CustomHomingLogic = MotorConfiguration.CustomHomingLogicEnum.None,
                Factor = 100,
                HardwareType = MotorsHardwareType.Piezo_V0,
                Index = HardwareConf.Motors.Select(x => x.Index).DefaultIfEmpty(0).Max() + 1,
                MaximalPosition = maxPos,
                MaximalVelocity = 10,
                MinimalVelocity = 1,
                MotorBoardIndex = boardIndex,
                PiezoType = piezoType,
                SectionIndex = 0,
                Socket = MotorBoardSocket.None,
                StepDivision = 0
            };
            HardwareConf.Motors.Add(newPiezoMotor);
            SignalChangesToView();
        }

        [PostSharpCommand]
        public ICommand DuplicateMotorCommand { get; private set; }

        /// <summary>
        /// The copy keeps the original's type and settings but gets a free index, a new title and
        /// no socket. Its section index is 0 for Eth_V0 motors and -1 for other types.
        /// </summary>
        public void DuplicateMotor()
        {
            if (SelectedMotor is null)
                return;
            var orgMotor = SelectedMotor;
            var motorCpy = DuplicateMotorWithCorrectType(orgMotor);
            (motorCpy as MotorConfiguration).SectionIndex =
                (motorCpy as MotorConfiguration).HardwareType == MotorsHardwareType.Eth_V0 ? 0 : -1;
            (motorCpy as MotorConfiguration).Socket = MotorBoardSocket.None;
            (motorCpy as MotorConfiguration).Title = "New Motor";
            (motorCpy as MotorConfiguration).Index =
                HardwareConf.Motors.Select(x => x.Index).Max() + 1;
            HardwareConf.Motors.Add(motorCpy as MotorConfiguration);
            SignalChangesToView();
        }

        [PostSharpCommand]
        public ICommand DeleteMotorCommand { get; private set; }

        /// <summary>
        /// Before removal the motor is moved down step by step, swapping only indexes. For example,
        /// with A(1), B(2), C(3) and A deleted, the steps give B(1), A(2), C(3), then B(1), C(2),
        /// A(3). Removing A leaves B(1) and C(2), so later motors close the gap in numbering. Extra
        /// loop passes stop at the end of the list.
        /// </summary>
        public void DeleteMotor()
        {
            if (SelectedMotor is null)
                return;
            var orgMotor = SelectedMotor;
            for (int x = 0; x < HardwareConf.Motors.Count; x++)
                MoveMotor(orgMotor, false, true);
            // Setting the old position again selects the motor that now fills that slot, or null
            // if the deleted motor was last.
            int selMotIdx = SelectedMotorIndex;
            HardwareConf.Motors.Remove(orgMotor);
            SelectedMotorIndex = selMotIdx;
            SignalChangesToView();
        }

        /// <summary>
        /// Bound views re-read the configuration through the HardwareConf notification.
        /// Re-assigning the saved motor afterwards keeps SelectedMotor on the same object and
        /// raises its own change so the view re-applies the selection.
        /// </summary>
        private void SignalChangesToView()
        {
            var mot = SelectedMotor;
            OnPropertyChanged(nameof(HardwareConf));
            SelectedMotor = mot;
        }

        /// <summary>
        /// Swaps a motor with its neighbour in list order. The slot data (Index, and unless
        /// swapOnlyIndex also board, section and socket) stays with the list positions, while
        /// titles and other settings move with the motors. A deep clone keeps the motor's original
        /// values, because its fields are overwritten before they are copied to the neighbour.
        /// </summary>
        private void MoveMotor(MotorConfiguration motor, bool isDirectionUp, bool swapOnlyIndex)
        {
            int indx1 = HardwareConf.Motors.IndexOf(motor);
            if (indx1 == -1)
                return;
            int indx2 = indx1 + (isDirectionUp ? -1 : 1);
            // A motor not in the list, or a move past either end, returns without changes.
            if (indx2 < 0 || indx2 > HardwareConf.Motors.Count - 1)
                return;
            var motor2 = HardwareConf.Motors[indx2];
            var motorCpy = Utils.JsonSerializationHelpers.DeepCloneUsingJsonSerialization<MotorConfiguration>(motor);

            motor.Index = motor2.Index;
            if (!swapOnlyIndex)
            {
                motor.MotorBoardIndex = motor2.MotorBoardIndex;
                motor.SectionIndex = motor2.SectionIndex;
                motor.Socket = motor2.Socket;
            }
            motor2.Index = motorCpy.Index;
            if (!swapOnlyIndex)
            {
                motor2.MotorBoardIndex = motorCpy.MotorBoardIndex;
                motor2.SectionIndex = motorCpy.SectionIndex;
                motor2.Socket = motorCpy.Socket;
            }

            HardwareConf.Motors[indx1] = motor2;
            HardwareConf.Motors[indx2] = motor;
        }

        #endregion Motors

        #region Dispose

        private bool disposedValue;

        /// <summary>
        /// The flag makes repeated Dispose calls harmless. Unsubscribing stops later connection
        /// changes on the shared provider from reloading this object's configuration.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (!(Services is null))
                        Services.PropertyChanged -= ServicesProvider_PropertyChanged;
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        #endregion Dispose
    }
}
