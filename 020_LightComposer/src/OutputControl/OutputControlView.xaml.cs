using System.Windows.Controls;

namespace LightComposer.OutputControl
{
    /// <summary>
    /// Interaction logic for OutputControlView.xaml
    /// </summary>
    public partial class OutputControlView : UserControl
    {
        /// <summary>
        /// The XAML holds only an empty Grid, so loading it is all this does.
        /// </summary>
        public OutputControlView()
        {
            InitializeComponent();
        }
    }
}
