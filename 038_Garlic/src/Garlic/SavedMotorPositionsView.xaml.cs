using System.Windows.Controls;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for SavedMotorPositionsView.xaml
    /// </summary>
    public partial class SavedMotorPositionsView : UserControl
    {
        public SavedMotorPositionsView()
        {
            InitializeComponent();
        }
    }
}
