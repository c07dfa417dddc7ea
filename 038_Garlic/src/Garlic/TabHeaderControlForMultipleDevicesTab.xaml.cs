using System.Windows.Controls;

namespace Garlic
{
    /// <summary>
    /// Header of a multiple-devices tab: how many devices it shows and which. DataContext is the
    /// tab's MultipleDevicesViewModel.
    /// </summary>
    public partial class TabHeaderControlForMultipleDevicesTab : UserControl
    {
        public TabHeaderControlForMultipleDevicesTab()
        {
            InitializeComponent();
        }
    }
}
