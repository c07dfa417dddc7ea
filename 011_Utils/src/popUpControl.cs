using System.Windows;
using System.Windows.Controls.Primitives;

namespace Utils
{
    public static class popUpControl
    {
        /// <summary>
        /// Opens the control in a popup at the mouse pointer. The popup closes when the user clicks
        /// outside it, or when the caller sets IsOpen to false.
        /// </summary>
        public static Popup showControl(UIElement control)
        {
            var popup = new Popup
            {
                Child = control,
                Placement = PlacementMode.MousePoint,
                StaysOpen = false
            };
            popup.IsOpen = true;
            return popup;
        }
    }
}
