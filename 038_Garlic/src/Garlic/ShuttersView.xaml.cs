using System.Windows;
using System.Windows.Controls;
using PostSharp.Patterns.Xaml;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for ShuttersView.xaml
    /// </summary>
    [DependencyObjectInstanceAspect]
    [DependencyObjectAspect]
    public partial class ShuttersView
    {
        public ShuttersView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Defaults to true, so the main shutter stays hidden unless a binding or setter changes
        /// it.
        /// </summary>
        [DependencyProperty]
        public bool HideMainShutter { get; set; } = true;
    }
}
