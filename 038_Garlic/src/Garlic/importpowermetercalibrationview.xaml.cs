namespace Garlic
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ImportPowerMeterCalibrationView.xaml
    /// </summary>
    public partial class ImportPowerMeterCalibrationView : UserControl, INotifyPropertyChanged
    {
        #region Events and Notifications

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// The hard cast throws if DataContext is not a PowerMeterConfigurationViewModel, and
        /// yields null when DataContext is null.
        /// </summary>
        public PowerMeterConfigurationViewModel ActualDataContext => (PowerMeterConfigurationViewModel)DataContext;

        public ImportPowerMeterCalibrationView()
        {
            InitializeComponent();
        }

    }
}
