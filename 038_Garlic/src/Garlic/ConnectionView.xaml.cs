/*
 * A WPF user control that lists devices found through a services provider and lets the user start
 * a connection to one of them. The constructor creates the device collection, loads the XAML,
 * makes the provider the DataContext, binds the commands through PostSharpCommandBinder and then
 * runs a first search. LocateDevices and ConnectToDevice both reach the provider through
 * ActualDataContext, which casts DataContext back to ServicesProvider. Telemetry events from this
 * control get the provider's serial number and model added.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;
using ApplicationInsightsWeaver;
using Microsoft.ApplicationInsights.DataContracts;
using Mint.Services;
using PostSharp.Patterns.Xaml;
using Utils;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for ConnectionView.xaml
    /// </summary>
    [DependencyObjectInstanceAspect]
    [DependencyObjectAspect]
    public partial class ConnectionView : UserControl, INotifyPropertyChanged
    {
        public ConnectionView(ServicesProvider servicesProvider)
        {
            // Created before anything else so that LocateDevices, called at the end of the
            // constructor, has a collection to clear.
            LocatedDevices = new ObservableCollection<Topas4LocatorPeerDescription>();
            InitializeComponent();

            // DataContext has to be set before LocateDevices runs, because that method calls the
            // provider through ActualDataContext.
            DataContext = servicesProvider;
            PostSharpCommandBinder.BindCommands(this);

            LocateDevices();
        }

        [ModifyTelemetry]
        void ModifyTelemetryData(EventTelemetry data)
        {
            // With a null DataContext both values are null; Add throws if either key is already
            // present in the properties.
            data.Properties.Add("SN", ActualDataContext?.SerialNumber);
            data.Properties.Add("Model", ActualDataContext?.DeviceModel);
        }

        /// <summary>
        /// Direct cast, so a DataContext of another type throws InvalidCastException, while a null
        /// DataContext gives null.
        /// </summary>
        public ServicesProvider ActualDataContext => (ServicesProvider) DataContext;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Bindable Command Locate Devices

        public ObservableCollection<Topas4LocatorPeerDescription> LocatedDevices
        {
            get { return this.locatedDevices; }
            set
            {
                if(Equals(LocatedDevices, value)) return;
                this.locatedDevices = value;
                OnPropertyChanged("LocatedDevices");
            }
        }

        private ObservableCollection<Topas4LocatorPeerDescription> locatedDevices;



        [PostSharpCommand]
        public ICommand LocateDevicesCommand
        {
            get => this.locateDevicesCommand;
            private set
            {
                if(Equals(LocateDevicesCommand, value)) return;
                this.locateDevicesCommand = value;
                OnPropertyChanged("LocateDevicesCommand");
            }
        }

        private ICommand locateDevicesCommand;

        #endregion

        public void LocateDevices()
        {
            // The same collection is cleared and refilled instead of replaced, so bound views get
            // Clear and Add notifications and the setter is never involved.
            LocatedDevices.Clear();
            foreach (var item in ActualDataContext.LocateDevices())
            {
                LocatedDevices.Add(item);
                Trace.WriteLine("found topas4 device: " + item.Address + " " + item.PcName + " " + item.SerialNumber);
            }
        }

        [PostSharpCommand]
        public ICommand ConnectToDeviceCommand { get; private set; }

        /// <summary>
        /// Connects this tab to the chosen device; the tab keeps reconnecting to it when the
        /// connection is lost.
        /// </summary>
        public void ConnectToDevice(object device)
        {
            // A command parameter that is not a peer description, including null, is ignored.
            if (!(device is Topas4LocatorPeerDescription peer)) return;
            ActualDataContext.ConnectBySerialNumberNoWait(peer.SerialNumber);
        }

    }
}
