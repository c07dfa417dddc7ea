using System.Windows.Controls;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for CalibrationsGapsView.xaml
    /// </summary>
    public partial class CalibrationsGapsView : UserControl
    {
        public CalibrationsGapsView()
        {
            InitializeComponent();
        }
    }
}
