/*
 * Code-behind of a WPF user control whose layout lives in XAML.
 */
using System.Windows.Controls;

namespace LightComposer.Device
{
    public partial class DeviceSettingsView : UserControl
    {
        public DeviceSettingsView()
        {
            // Builds the XAML-defined content; without this call the control stays empty.
            InitializeComponent();
        }
    }
}
