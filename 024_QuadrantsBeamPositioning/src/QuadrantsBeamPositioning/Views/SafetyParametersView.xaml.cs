/*
 * Code-behind for a WPF user control that exposes ShowSimplified as a bool dependency property, so
 * XAML can bind or style it.
 */
using PostSharp.Patterns.Xaml;
using System.Windows;
using System.Windows.Controls;

namespace QuadrantsBeamPositioning.Views
{
    [DependencyObjectAspect]
    public partial class SafetyParametersView : UserControl
    {
        public SafetyParametersView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Registered with a default of false, so ShowSimplified reads false until a binding, style
        /// or setter changes it.
        /// </summary>
        public static readonly DependencyProperty ShowSimplifiedProperty =
            DependencyProperty.Register(nameof(ShowSimplified), typeof(bool), typeof(SafetyParametersView), new PropertyMetadata(false));

        public bool ShowSimplified
        {
            get { return (bool)GetValue(ShowSimplifiedProperty); }
            set { SetValue(ShowSimplifiedProperty, value); }
        }
    }
}
