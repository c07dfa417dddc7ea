using System.Windows.Controls;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for SelfHostedServerManagerView.xaml
    /// </summary>
    public partial class SelfHostedServerManagerView : UserControl
    {
        public SelfHostedServerManagerView()
        {
            InitializeComponent();
        }
    }
}
