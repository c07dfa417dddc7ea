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
        /// PostSharp turns this auto-property into a dependency property, so XAML can bind or style
        /// it and changes raise property notifications.
        /// </summary>
        [DependencyProperty]
        public bool ShowSimplified { get; set; }
    }
}
