using System.Windows.Controls;

namespace Garlic
{
    /// <summary>
    /// The calibration-point creator of a device tab; its DataContext is the Locator's
    /// CreatorViewModel.
    /// </summary>
    public partial class CreatorView : UserControl
    {
        public CreatorView()
        {
            InitializeComponent();
        }
    }
}
