/*
 * A WPF user control whose markup is loaded by InitializeComponent, exposing one bindable bool,
 * ShowSimplified, which defaults to false.
 */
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
            InitializeComponent();
        }

        /// <summary>
        /// nameof keeps the registered name equal to the CLR wrapper's name, which XAML relies on
        /// to find the property.
        /// </summary>
        public static readonly DependencyProperty ShowSimplifiedProperty =
            DependencyProperty.Register(nameof(ShowSimplified), typeof(bool), typeof(BeamParametersView), new PropertyMetadata(false));

        public bool ShowSimplified
        {
            get { return (bool)GetValue(ShowSimplifiedProperty); }
            set { SetValue(ShowSimplifiedProperty, value); }
        }
    }
}
