using System.Windows.Controls;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for PowerMetersView.xaml
    /// </summary>
    public partial class PowerMetersView : UserControl
    {
        public PowerMetersView()
        {
            InitializeComponent();
        }
    }
}
