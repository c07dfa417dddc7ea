using System.Windows.Controls;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for LaserControlView.xaml
    /// </summary>
    public partial class LaserControlView : UserControl
    {
        public LaserControlView()
        {
            InitializeComponent();
        }
    }
}
