using System.Windows.Controls;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for EthMotorBoardDebugView.xaml
    /// </summary>
    public partial class EthMotorBoardDebugView : UserControl
    {
        public EthMotorBoardDebugView()
        {
            InitializeComponent();
        }
    }
}
