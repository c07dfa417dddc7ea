/*
 * Code-behind for a user control whose layout lives in XAML; the constructor only loads that
 * markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvmeVia.Cameras.GUI
{

    /// <summary>
    /// Interaction logic for PaletteSelectorView.xaml
    /// </summary>
    public partial class PaletteSelectorView : UserControl
    {
        public PaletteSelectorView()
        {
            InitializeComponent();
        }
    }
}
