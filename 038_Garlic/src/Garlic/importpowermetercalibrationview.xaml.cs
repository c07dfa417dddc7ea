/*
 * Lets the user pick a calibration file and copies its entire text into ImportText on the
 * PowerMeterConfigurationViewModel held in DataContext. The command is bound to LoadFromFile.
 * Nothing is parsed here.
 */
namespace Garlic
{
    using System.ComponentModel;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Utils;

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
        /// A DataContext of any other type throws InvalidCastException when LoadFromFile
        /// dereferences it, and a null one throws NullReferenceException.
        /// </summary>
        public PowerMeterConfigurationViewModel ActualDataContext => (PowerMeterConfigurationViewModel)DataContext;

        public ImportPowerMeterCalibrationView()
        {
            PostSharpCommandBinder.BindCommands(this);
            InitializeComponent();
        }

        [PostSharpCommand]
        public ICommand LoadFromFileCommand { get; private set; }

        public void LoadFromFile()
        {
            // The first filter entry groups .txt, .csv and .dat under one label. Multiselect is
            // off, so FileName holds the single chosen path.
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Calibration|*.txt;*.csv;*.dat|All files|*.*",
                Multiselect = false,
                CheckPathExists = true
            };
            // ShowDialog returns a nullable bool, and != true treats both cancel (false) and null
            // as a reason to stop. The file is also checked to still exist.
            if (openFileDialog.ShowDialog() != true || !File.Exists(openFileDialog.FileName))
                return;
            ActualDataContext.ImportText = File.ReadAllText(openFileDialog.FileName);
        }

    }
}
