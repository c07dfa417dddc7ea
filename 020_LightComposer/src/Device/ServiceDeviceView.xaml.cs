/*
 * Code-behind for the service view of a device. It opens the device's configuration editor as a
 * modal dialog owned by this view's window. Closing the editor is turned into hiding it, so the
 * same window and its unsaved edits survive to the next opening.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace LightComposer.Device
{
    public partial class ServiceDeviceView : UserControl
    {
        public ServiceDeviceView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The editor keeps the edits that Save writes, so closing it only hides it.
        /// </summary>
        private void ShowConfigurationEditor(object sender, RoutedEventArgs e)
        {
            var editor = ((DeviceViewModel)DataContext).DeviceServices.ConfigurationEditor;
            // The handler is removed before it is added, so opening the editor again never
            // attaches it twice.
            editor.Closing -= HideEditor;
            editor.Closing += HideEditor;
            editor.Owner = Window.GetWindow(this);
            editor.ShowDialog();
        }

        private static void HideEditor(object sender, CancelEventArgs e)
        {
            // Cancelling the close keeps the window object alive; hiding it also ends ShowDialog.
            e.Cancel = true;
            ((Window)sender).Hide();
        }
    }
}
