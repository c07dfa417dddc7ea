using System.Windows.Controls;

namespace QuadrantsBeamPositioning.Views
{
    /// <summary>
    /// Settings of a whole stabilizer (its DataContext is the DualBeamViewModel): optimization time
    /// and strategy, trigger and offsets.
    /// </summary>
    public partial class StabilizationSettingsView : UserControl
    {
        public StabilizationSettingsView()
        {
            InitializeComponent();
        }
    }
}
