/*
 * Code-behind that only loads the control's XAML-defined content when the control is constructed.
 */
using System.Windows.Controls;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for SavedMotorPositionsFilterView.xaml
    /// </summary>
    public partial class SavedMotorPositionsFilterView : UserControl
    {
        public SavedMotorPositionsFilterView()
        {
            InitializeComponent();
        }
    }
}
