using System.Windows;
using System.Windows.Controls;

namespace Garlic
{
    /// <summary>
    /// A device tab: the motors on the left, beside the output, the shutters and the info, editor,
    /// calibration, motors and tools views of the device. DataContext is the tab's Locator.
    /// </summary>
    public partial class SingleTopasView : UserControl
    {
        public SingleTopasView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A width that is not positive (a tab saved before it was ever laid out) keeps the
        /// default.
        /// </summary>
        public void SetMotorsControlWidth(double width)
        {
            if (width > 0)
            {
                MotorsPanelColumn.Width = new GridLength(width);
            }
        }
    }
}
