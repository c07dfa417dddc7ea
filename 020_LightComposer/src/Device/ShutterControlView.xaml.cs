/*
 * Code-behind for the shutter control view; it only loads its markup.
 */
using System.Windows.Controls;

namespace LightComposer.Device
{
    public partial class ShutterControlView : UserControl
    {
        public ShutterControlView()
        {
            InitializeComponent();
        }
    }
}
