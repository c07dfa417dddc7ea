using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Mint.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utils;

namespace Garlic
{
    /// <summary>
    /// The REST channels to one device server, found by its serial number with discovery v2. Once
    /// connected, the server's failures are polled, which also tells when the server is gone; it is
    /// then searched for again until it answers.
    /// </summary>
    public class ServicesProvider : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// The serial number of a provider that was never asked for a device; views persist it as
        /// the serial number of a tab with no device.
        /// </summary>
        public static string InvalidSerialNumber { get; } = "Not selected";

        private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Wait between searches for a device that did not answer.
        /// </summary>
        private const int ReconnectPeriod = 1000;

        private const int FailuresPollPeriod = 1000;

        private readonly IAccessLevelProvider accessLevelProvider;
        private readonly SynchronizationContext uiContext;

        /// <summary>
        /// Polled failures go through it as the server's pushed messages would, and
        /// DeviceFailureDetected is its failure channel.
        /// </summary>
        private readonly PushMessagesHelper pushMessages = new PushMessagesHelper();

        private readonly Subject<string> connectedDeviceSerialNumberChanged = new Subject<string>();

        /// <summary>
        /// GUIDs of the failures already reported for the connected server.
        /// </summary>
        private readonly HashSet<string> knownFailures = new HashSet<string>();

        private readonly object connectionLock = new object();
        private CancellationTokenSource connectionCancel;
        private string lastConnectedSerialNumber;
        private bool disposed;

        public ServicesProvider(IAccessLevelProvider accessLevelProvider, SynchronizationContext uiContext)
        {
            this.accessLevelProvider = accessLevelProvider;
            this.uiContext = uiContext;
            DeviceLotMaker = new DeviceLotMaker();
            HardwareReader = new HardwareReader(this);
            DeviceFailureDetected = Observable.Create<GeneralFailure>(observer =>
                pushMessages.GeneralFailure.SubscribeTyped(failure => OnUiContext(() => observer.OnNext(failure))));
        }

        #region State
        private string serialNumber = InvalidSerialNumber;
        private string deviceModel = "";
        private string ipAddress = "";
        private int mintServicesPort;
        private bool isConnected;
        private bool hasHardwareFailure;
        private bool serverSupportsPresets;

        /// <summary>
        /// The device asked for, connected or not.
        /// </summary>
        public string SerialNumber { get => serialNumber; private set => SetField(ref serialNumber, value); }

        public string DeviceModel { get => deviceModel; private set => SetField(ref deviceModel, value); }

        /// <summary>
        /// Where the device answered discovery; the loopback address when it runs on this computer.
        /// </summary>
        public string IpAddress { get => ipAddress; private set => SetField(ref ipAddress, value); }

        public int MintServicesPort { get => mintServicesPort; private set => SetField(ref mintServicesPort, value); }

        /// <summary>
        /// True while the server answers and grants this computer access; AuthenticationService
        /// is there as soon as the server is found, so access can be asked for before.
        /// </summary>
        public bool IsConnected { get => isConnected; private set => SetField(ref isConnected, value); }

        /// <summary>
        /// The server reported a failure since it started.
        /// </summary>
        public bool HasHardwareFailure { get => hasHardwareFailure; private set => SetField(ref hasHardwareFailure, value); }

        /// <summary>
        /// Older servers have no presets service.
        /// </summary>
        public bool ServerSupportsPresets { get => serverSupportsPresets; private set => SetField(ref serverSupportsPresets, value); }

        /// <summary>
        /// Channels made after this is set run each call in its own operation scope.
        /// </summary>
        public bool UseNewScopeForEachRESTCall { get; set; }

        /// <summary>
        /// The serial number of each connection to a device other than the one before.
        /// </summary>
        public IObservable<string> ConnectedDeviceSerialNumberChanged => connectedDeviceSerialNumberChanged;

        /// <summary>
        /// Each failure the connected server reports after the connection was made.
        /// </summary>
        public IObservable<GeneralFailure> DeviceFailureDetected { get; }

        public DeviceLotMaker DeviceLotMaker { get; }

        public HardwareReader HardwareReader { get; }
        #endregion

        #region Services
        private IGeneralInformationService generalInformationService;
        private ILaserService laserService;
        private IAuthenticationService authenticationService;
        private IMotorsService motorsService;
        private IConfigurationSystemService opticalConfigurationService;
        private ISeparationConfigurationService separationConfigurationService;
        private IConfigurationSystemService sensingConfigurationService;
        private IPresetsService presetsService;
        private ISavedMotorPositionsService savedMotorPositionsService;
        private IShutterInterlockService shutterInterlockService;
        private ISmoothWavelengthSetterService smoothWavelengthSetterService;
        private IWavelengthControlService wavelengthControlService;
        private IPowerFeedbacksService powerFeedbacksService;
        private IPowerMetersService powerMetersService;

        public IGeneralInformationService GeneralInformationService { get => generalInformationService; private set => SetField(ref generalInformationService, value); }
        public ILaserService LaserService { get => laserService; private set => SetField(ref laserService, value); }
        public IAuthenticationService AuthenticationService { get => authenticationService; private set => SetField(ref authenticationService, value); }
        public IMotorsService MotorsService { get => motorsService; private set => SetField(ref motorsService, value); }
        public IConfigurationSystemService OpticalConfigurationService { get => opticalConfigurationService; private set => SetField(ref opticalConfigurationService, value); }
        public ISeparationConfigurationService SeparationConfigurationService { get => separationConfigurationService; private set => SetField(ref separationConfigurationService, value); }
        public IConfigurationSystemService SensingConfigurationService { get => sensingConfigurationService; private set => SetField(ref sensingConfigurationService, value); }
        public IPresetsService PresetsService { get => presetsService; private set => SetField(ref presetsService, value); }
        public ISavedMotorPositionsService SavedMotorPositionsService { get => savedMotorPositionsService; private set => SetField(ref savedMotorPositionsService, value); }
        public IShutterInterlockService ShutterInterlockService { get => shutterInterlockService; private set => SetField(ref shutterInterlockService, value); }
        public ISmoothWavelengthSetterService SmoothWavelengthSetterService { get => smoothWavelengthSetterService; private set => SetField(ref smoothWavelengthSetterService, value); }
        public IWavelengthControlService WavelengthControlService { get => wavelengthControlService; private set => SetField(ref wavelengthControlService, value); }
        public IPowerFeedbacksService PowerFeedbacksService { get => powerFeedbacksService; private set => SetField(ref powerFeedbacksService, value); }
        public IPowerMetersService PowerMetersService { get => powerMetersService; private set => SetField(ref powerMetersService, value); }
        #endregion

        #region Connecting
        /// <summary>
        /// The device servers that answer discovery.
        /// </summary>
        public List<Topas4LocatorPeerDescription> LocateDevices()
        {
            return MintServicesClientHelpers.LocateDevices();
        }

        /// <summary>
        /// Drops the present connection and searches for the device until it answers; the task ends
        /// true when connected, false when another device is asked for or the provider is disposed
        /// first. After that the connection is watched and made again whenever it is lost.
        /// </summary>
        public Task<bool> ConnectBySerialNumberAsync(string serialNumber)
        {
            var cancel = new CancellationTokenSource();
            lock (connectionLock)
            {
                if (disposed)
                    return Task.FromResult(false);
                connectionCancel?.Cancel();
                connectionCancel = cancel;
                IsConnected = false;
                SerialNumber = serialNumber;
            }
            var connected = new TaskCompletionSource<bool>();
            cancel.Token.Register(() => connected.TrySetResult(false));
            Task.Run(() => KeepConnectedAsync(serialNumber, connected, cancel.Token));
            return connected.Task;
        }

        /// <summary>
        /// Starts connecting to the device and returns at once; IsConnected tells when it is done.
        /// </summary>
        public void ConnectBySerialNumberNoWait(string serialNumber)
        {
            _ = ConnectBySerialNumberAsync(serialNumber);
        }

        /// <summary>
        /// Connects again to the device asked for last, e.g. once the server grants access after an
        /// authentication.
        /// </summary>
        public Task<bool> ConnectAsync()
        {
            if (SerialNumber == InvalidSerialNumber)
                return Task.FromResult(false);
            return ConnectBySerialNumberAsync(SerialNumber);
        }

        private async Task KeepConnectedAsync(string wantedSerialNumber, TaskCompletionSource<bool> connected, CancellationToken cancel)
        {
            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    if (!IsConnected)
                    {
                        if (TryConnect(wantedSerialNumber, cancel))
                            connected.TrySetResult(true);
                        else
                            await Task.Delay(ReconnectPeriod, cancel);
                    }
                    else
                    {
                        await Task.Delay(FailuresPollPeriod, cancel);
                        PollFailures(cancel);
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Finds the server, makes the channels and, when the server grants access, reads what the
        /// provider tells about the device and the failures it had so far.
        /// </summary>
        private bool TryConnect(string wantedSerialNumber, CancellationToken cancel)
        {
            var peer = LocateDevices().FirstOrDefault(d => d.SerialNumber == wantedSerialNumber);
            if (peer == null)
                return false;

            string address = peer.AddressLoopBackIfSamePC.ToString();
            lock (connectionLock)
            {
                if (cancel.IsCancellationRequested)
                    return false;
                if (address != IpAddress || peer.RestPort != MintServicesPort || GeneralInformationService == null)
                    CreateChannels(address, peer.RestPort, wantedSerialNumber);
            }

            GeneralInformationData information;
            List<GeneralFailure> failures;
            bool supportsPresets;
            try
            {
                if (!AuthenticationService.GetCallerHasAccess())
                    return false;
                information = GeneralInformationService.GetGeneralInformation();
                failures = GeneralInformationService.GetFailures();
                supportsPresets = AnswersPresets();
            }
            catch (Exception e)
            {
                exceptionLogger.logException(e);
                return false;
            }

            lock (connectionLock)
            {
                if (cancel.IsCancellationRequested)
                    return false;
                DeviceModel = information.DeviceModel;
                ServerSupportsPresets = supportsPresets;
                HasHardwareFailure = failures.Count > 0;
                knownFailures.Clear();
                knownFailures.UnionWith(failures.Select(d => d.GUID));
                IsConnected = true;
            }

            if (lastConnectedSerialNumber != wantedSerialNumber)
            {
                lastConnectedSerialNumber = wantedSerialNumber;
                OnUiContext(() => connectedDeviceSerialNumberChanged.OnNext(wantedSerialNumber));
            }
            return true;
        }

        private bool AnswersPresets()
        {
            try
            {
                PresetsService.GetAll();
                return true;
            }
            catch (ProtocolException)
            {
                return false;
            }
        }

        /// <summary>
        /// New failures are handed on as the server's pushed failure messages; a server that does
        /// not answer counts as lost.
        /// </summary>
        private void PollFailures(CancellationToken cancel)
        {
            List<GeneralFailure> failures;
            try
            {
                failures = GeneralInformationService.GetFailures();
            }
            catch (Exception)
            {
                lock (connectionLock)
                {
                    if (!cancel.IsCancellationRequested)
                        IsConnected = false;
                }
                return;
            }

            HasHardwareFailure = failures.Count > 0;
            var payload = new PushStateChangedPayload();
            foreach (var failure in failures.Where(d => knownFailures.Add(d.GUID)))
            {
                payload.Messages.Add(new PushStateChangedMessage { Id = 500, Data = JToken.FromObject(failure) });
            }
            if (payload.Messages.Count > 0)
                pushMessages.HandleMessage(JsonConvert.SerializeObject(payload));
        }

        private void CreateChannels(string address, int port, string serialNumber)
        {
            CloseChannels();
            IpAddress = address;
            MintServicesPort = port;
            GeneralInformationService = CreateChannel<IGeneralInformationService>(MintServicesPaths.GeneralInformation);
            LaserService = CreateChannel<ILaserService>(MintServicesPaths.Laser);
            AuthenticationService = CreateChannel<IAuthenticationService>(MintServicesPaths.Authentication);
            MotorsService = CreateChannel<IMotorsService>(MintServicesPaths.Motors);
            OpticalConfigurationService = CreateChannel<IConfigurationSystemService>(MintServicesPaths.OpticalConfiguration);
            SeparationConfigurationService = CreateChannel<ISeparationConfigurationService>(MintServicesPaths.SeparationConfiguration);
            SensingConfigurationService = CreateChannel<IConfigurationSystemService>(MintServicesPaths.SensingConfiguration);
            PresetsService = CreateChannel<IPresetsService>(MintServicesPaths.Presets);
            SavedMotorPositionsService = CreateChannel<ISavedMotorPositionsService>(MintServicesPaths.SavedMotorPositions);
            ShutterInterlockService = CreateChannel<IShutterInterlockService>(MintServicesPaths.ShutterInterlock);
            SmoothWavelengthSetterService = CreateChannel<ISmoothWavelengthSetterService>(MintServicesPaths.SmoothWavelengthSetter);
            WavelengthControlService = CreateChannel<IWavelengthControlService>(MintServicesPaths.WavelengthControl);
            PowerFeedbacksService = CreateChannel<IPowerFeedbacksService>(MintServicesPaths.PowerFeedbacks);
            PowerMetersService = CreateChannel<IPowerMetersService>(MintServicesPaths.PowerMeters);

            T CreateChannel<T>(string service) where T : class
            {
                var uri = new Uri(MintServicesPaths.ServiceAddress(address, port, serialNumber, service));
                return UseNewScopeForEachRESTCall
                    ? RestClientUtils.CreateHttpJsonBindingWithNewScopePerCall<T>(SendTimeout, uri)
                    : RestClientUtils.CreateHttpJsonBinding<T>(SendTimeout, uri);
            }
        }

        private void CloseChannels()
        {
            var channels = new object[]
            {
                GeneralInformationService, LaserService, AuthenticationService, MotorsService, OpticalConfigurationService,
                SeparationConfigurationService, SensingConfigurationService, PresetsService, SavedMotorPositionsService,
                ShutterInterlockService, SmoothWavelengthSetterService, WavelengthControlService, PowerFeedbacksService,
                PowerMetersService
            };
            foreach (var channel in channels.OfType<ICommunicationObject>())
            {
                channel.Abort();
            }
        }
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        private void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnUiContext(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
        }

        /// <summary>
        /// Notifications reach the views on the context the provider was made with; without one,
        /// on the thread that changed the state.
        /// </summary>
        private void OnUiContext(Action action)
        {
            if (uiContext == null)
                action();
            else
                uiContext.Post(_ => action(), null);
        }
        #endregion

        public void Dispose()
        {
            lock (connectionLock)
            {
                if (disposed)
                    return;
                disposed = true;
                connectionCancel?.Cancel();
                IsConnected = false;
                CloseChannels();
            }
            connectedDeviceSerialNumberChanged.OnCompleted();
        }
    }
}
