/*
 * Code-behind for a WPF view that loads its XAML and exposes one bool dependency property,
 * HideMainShutter, which reads true until a binding, style or caller sets it.
 */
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
        /// The wrapper below only calls GetValue and SetValue, because WPF bindings and styles
        /// write this registered property directly, skipping the wrapper.
        /// </summary>
        public static readonly DependencyProperty HideMainShutterProperty =
            DependencyProperty.Register(nameof(HideMainShutter), typeof(bool), typeof(ShuttersView), new PropertyMetadata(true));

        public bool HideMainShutter
        {
            get { return (bool)GetValue(HideMainShutterProperty); }
            set { SetValue(HideMainShutterProperty, value); }
        }
    }
}
