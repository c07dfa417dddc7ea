/*
 * Code-behind for the output presets view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace LightComposer.OutputControl
{
    public partial class OutputPresetsView : UserControl
    {
        public OutputPresetsView()
        {
            InitializeComponent();
        }
    }
}
