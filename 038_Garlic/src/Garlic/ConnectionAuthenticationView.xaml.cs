/*
 * Code-behind for a user control bound to a LeanLocator. After the XAML is built it binds its
 * PostSharp commands. ShowTopasDevicesCommand opens a ConnectionView for the locator's
 * ServicesProvider in the popup control, and each telemetry event it raises gets the device serial
 * number and model attached.
 */
using ApplicationInsightsWeaver;
using Microsoft.ApplicationInsights.DataContracts;
using PostSharp.Patterns.Xaml;
using System.Windows.Controls;
using System.Windows.Input;
using Utils;

namespace Garlic
{
    public partial class ConnectionAuthenticationView : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The null-conditional reads mean both properties are added with null values when the
        /// DataContext or its provider is missing.
        /// </summary>
        [ModifyTelemetry]
        void ModifyTelemetryData(EventTelemetry data)
        {
            data.Properties.Add("SN", ActualDataContext?.ServicesProvider?.SerialNumber);
            data.Properties.Add("Model", ActualDataContext?.ServicesProvider?.DeviceModel);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public ConnectionAuthenticationView()
        {
            this.InitializeComponent();
            PostSharpCommandBinder.BindCommands(this);
        }

        [PostSharpCommand]
        public ICommand ShowTopasDevicesCommand { get; private set; }

        public LeanLocator ActualDataContext
        {
            // This is a hard cast: a DataContext of another type throws, while a null DataContext
            // gives null.
            get => (LeanLocator)this.DataContext;
        }

        public void ShowTopasDevices()
        {
            popUpControl.showControl(new ConnectionView(ActualDataContext.ServicesProvider));
        }

    }
}
