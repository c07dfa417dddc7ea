/*
 * Code-behind for a WPF user control. Its constructor only loads the layout defined in XAML by
 * calling InitializeComponent.
 */
using MahApps.Metro.Controls;
using Mint;
using System.Windows;
using System.Windows.Controls;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for ImportAnythingCurveView.xaml
    /// </summary>
    public partial class ImportAnythingCurveView : UserControl
    {

        public ImportAnythingCurveView()
        {
            InitializeComponent();
        }
    }
}
