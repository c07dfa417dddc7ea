using Mint.Services;
using PostSharp.Patterns.Xaml;
using System.Windows.Controls;
using System.Windows.Input;
using Utils;

namespace Garlic
{
    /// <summary>
    /// Lists the motors of a zipped configuration (DataContext: its
    /// ImportAnythingFromZipFileViewModel); the properties of the chosen one can be imported into
    /// the target motor.
    /// </summary>
    public partial class ImportAnythingMotorsView : UserControl
    {
        public ImportAnythingMotorsView(MotorClientViewModel target)
        {
            Target = target;
            InitializeComponent();
            PostSharpCommandBinder.BindCommands(this);
        }

        public MotorClientViewModel Target { get; }

        [Command]
        public ICommand ImportSelectedMotorPropertiesCommand { get; private set; }

        public void ImportSelectedMotorProperties(object motor)
        {
            if (!(motor is MotorData motorData))
            {
                return;
            }
            var dlg = new SimpleMetroWindow(new MotorImportPropertiesSelector(motorData, Target));
            dlg.Title = "Select properties to import";
            dlg.Show();
            dlg.Activate();
        }
    }
}
