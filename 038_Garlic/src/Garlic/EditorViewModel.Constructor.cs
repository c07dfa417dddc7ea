/*
 * Builds the editor view model: it creates empty configuration objects and collections, stores the
 * injected child view models and services, and hooks up message-bus, device and property-change
 * notifications. Subscriptions go into StuffToDispose so that disposal can end them. The
 * configuration-sync loop starts on a background task only under the application check, and
 * command binding runs last.
 */
using Mint.OpticalSystem;
using Mint.Sensing;
using Mint.Services;
using SimpleMvvmToolkit;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Utils;

namespace Garlic
{
    public partial class EditorViewModel : INotifyable, IEditorViewModel, IDisposable
    {
        #region Constructor, finalizer

        public EditorViewModel(IAllMotorsViewModel allMotorsViewModel, IOutputControlViewModel outputControlViewModel, LaserControlViewModel laserControl, ServicesProvider servicesProvider, IShowDialog showDialogProvider)
        {
            _OpticalOutput = OutputData.Undefined;
            StuffToDispose = new List<IDisposable>();
            StuffToDisposePerOpticalConfiguration = new List<IDisposable>();
            _OpticalDevicesConfiguration = new OpticalDevicesConfiguration();
            StuffToDisposePerSeparationConfiguration = new List<IDisposable>();
            _SeparationDevicesConfiguration = new SeparationDevicesConfiguration();
            StuffToDisposePerSensingConfiguration = new List<IDisposable>();
            _SensingConfig = new SensingConfiguration();
            AvailableImagesOnServerData = new FullyObservableCollection<MessageData>();
            _AvailableOpticalConfigurations = new List<SimpleConfigurationInfo>();
            _AvailableSeparationConfigurations = new List<SimpleConfigurationInfo>();
            identifier = Guid.NewGuid().ToString();
            _InterestingMotorParameters = "";
            _UpdateImagesLock = new object();
            // Captured on the constructing thread, so building the view model on the UI thread
            // gives the UI context; on a thread without one this is null.
            _UiContext = SynchronizationContext.Current;
            ServicesProvider = servicesProvider;

            AllMotorsVM = allMotorsViewModel;
            OutputControlVM = outputControlViewModel;
            LaserControlVM = laserControl;
            ShowDialogProvider = showDialogProvider;

            MessageBus.Default.Register(MessageBusTokens.AccessLevelChanged, this);
            // The subscription handle is kept so that disposal can stop OnDeviceConnected calls.
            StuffToDispose.Add(ServicesProvider.ConnectedDeviceSerialNumberChanged.Subscribe(OnDeviceConnected));

            // The lambda reads OpticalConfiguration at each call, so the manipulator always works
            // on the current configuration even after it is replaced.
            OpticalConfManipulator = new OpticalConfigurationManipulator(() => OpticalConfiguration, ShowDialogProvider);

            SeparationConfManipulator = new SeparationConfigurationManipulator(() => SeparationConfiguration, ShowDialogProvider);

            // The sync loop and the output-control hook start only when no Application exists or
            // its ToString contains ".App"; in any other host neither runs.
            if (Application.Current == null || Application.Current.ToString().Contains(".App"))
            {
                OutputControlVM.PropertyChanged += OutputControlVM_PropertyChanged;

                _Cts = new CancellationTokenSource();
                // Sync is fire-and-forget: the task is never awaited, so a rethrown failure faults
                // only that task, and cancelling _Cts is the only way to stop the loop.
                Task.Run(SyncConfigurationToServerLoggedAsync);
            }

            PostSharpCommandBinder.BindCommands(this);
        }

        #endregion
    }
}
