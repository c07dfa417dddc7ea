using System.Windows.Controls;

namespace LightComposer.Device
{
    public partial class ServiceDeviceView : UserControl
    {
        public ServiceDeviceView()
        {
            InitializeComponent();
        }
    }
}
