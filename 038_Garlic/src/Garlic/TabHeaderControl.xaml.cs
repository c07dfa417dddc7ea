using System.Windows;
using System.Windows.Controls;
using Utils;

namespace Garlic
{
    /// <summary>
    /// Header of a device tab: the device it is set to, whether it is connected, and the way to
    /// choose another device. DataContext is the tab's ServicesProvider.
    /// </summary>
    public partial class TabHeaderControl : UserControl
    {
        public TabHeaderControl()
        {
            InitializeComponent();
        }

        public ServicesProvider ActualDataContext => (ServicesProvider)DataContext;

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            popUpControl.showControl(new ConnectionView(ActualDataContext));
        }
    }
}
