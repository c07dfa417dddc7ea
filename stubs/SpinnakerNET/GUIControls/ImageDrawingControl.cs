// Stand-in for the SpinnakerNET camera SDK (a device; not served): the GUI's image drawing control, a plain
// WPF user control (the GUI names its log after it).
using System.Windows.Controls;

namespace SpinnakerNET.GUI
{
    public class ImageDrawingControl : UserControl
    {
    }
}
