using System.Windows.Controls;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for AmbientSensorsView.xaml
    /// </summary>
    public partial class AmbientSensorsView : UserControl
    {
        public AmbientSensorsView()
        {
            InitializeComponent();
        }
    }
}
