using System.Windows.Controls;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for QuickLaserControlView.xaml
    /// </summary>
    public partial class QuickLaserControlView : UserControl
    {
        public QuickLaserControlView()
        {
            InitializeComponent();
        }
    }
}
