/*
 * Code-behind for the GDD control view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace LightComposer.OutputControl
{
    public partial class GDDControlView : UserControl
    {
        public GDDControlView()
        {
            InitializeComponent();
        }
    }
}
