using System.Windows.Controls;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for SinglePowerMeterExtraView.xaml
    /// </summary>
    public partial class SinglePowerMeterExtraView : UserControl
    {
        public SinglePowerMeterExtraView()
        {
            InitializeComponent();
        }
    }
}
