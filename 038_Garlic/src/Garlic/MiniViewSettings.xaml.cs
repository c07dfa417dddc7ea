using System.Windows;
using System.Windows.Controls;
using Utils;

namespace Garlic
{
    /// <summary>
    /// The settings and actions of a mini window, shown on its right click.
    /// </summary>
    public partial class MiniViewSettings : UserControl
    {
        public LeanLocator Locator { get; }

        public MiniViewWindowSettings Settings { get; }

        public MiniViewSettings(LeanLocator locator, MiniViewWindowSettings settings)
        {
            Locator = locator;
            Settings = settings;
            InitializeComponent();
            DataContext = this;
        }

        private void ChooseDevice_Click(object sender, RoutedEventArgs e)
        {
            popUpControl.showControl(new ConnectionView(Locator.ServicesProvider));
        }
    }
}
