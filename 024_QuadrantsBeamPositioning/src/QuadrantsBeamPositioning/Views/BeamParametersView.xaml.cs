#region

using System.Windows;
using System.Windows.Controls;
using PostSharp.Patterns.Xaml;

#endregion

namespace QuadrantsBeamPositioning.Views
{
    [DependencyObject]
    public partial class BeamParametersView : UserControl
    {
        public BeamParametersView()
        {
            // Must run first so XAML-named elements exist before use.
            InitializeComponent();
        }

        /// <summary>
        /// PostSharp turns this auto-property into a WPF dependency property, so XAML can bind,
        /// style or animate it.
        /// </summary>
        [DependencyProperty]
        public bool ShowSimplified { get; set; }
    }
}
