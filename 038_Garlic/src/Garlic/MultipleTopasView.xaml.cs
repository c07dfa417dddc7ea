using System.Windows;
using System.Windows.Controls;
using Utils;

namespace Garlic
{
    /// <summary>
    /// Several devices side by side, each with its output and shutters. DataContext is the tab's
    /// MultipleDevicesViewModel.
    /// </summary>
    public partial class MultipleTopasView : UserControl
    {
        public MultipleTopasView()
        {
            InitializeComponent();
        }

        private void ChooseDevice_Click(object sender, RoutedEventArgs e)
        {
            var locator = (LeanLocator)((FrameworkElement)sender).DataContext;
            popUpControl.showControl(new ConnectionView(locator.ServicesProvider));
        }
    }
}
