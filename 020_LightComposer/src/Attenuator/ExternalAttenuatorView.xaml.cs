/*
 * Code-behind for the external attenuator view; it only loads its markup.
 */
using System.Windows.Controls;

namespace LightComposer.Attenuator
{
    public partial class ExternalAttenuatorView : UserControl
    {
        public ExternalAttenuatorView()
        {
            InitializeComponent();
        }
    }
}
