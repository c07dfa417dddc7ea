/*
 * Defines the main WPF user control, whose constructor only loads its markup-defined content
 * through InitializeComponent.
 */
using LightComposer.Device;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LightComposer.Configuration;

namespace LightComposer
{
    public partial class MainView : UserControl
    {
        public MainView()
        {
            InitializeComponent();
        }
    }
}
