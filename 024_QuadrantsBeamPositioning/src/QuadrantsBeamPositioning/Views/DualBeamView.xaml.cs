using DialogWindows;
using PostSharp.Patterns.Xaml;
using QuadrantsBeamPositioning.Interfaces;
using QuadrantsBeamPositioning.PositionDataProviding;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PostSharp.Patterns.Model;
using PostSharp.Extensibility;
using QuadrantsBeamPositioning.Beam;

namespace QuadrantsBeamPositioning.Views
{
    /// <summary>
    /// Interaction logic for DualBeamView.xaml
    /// </summary>
    [NotifyPropertyChanged]
    public partial class DualBeamView : UserControl
    {
        /// <summary>
        /// Defaults to the full view; the PostSharp aspect turns this into a dependency property so
        /// XAML can bind it.
        /// </summary>
        [DependencyProperty] public bool ShowAsSimple { get; set; } = false;
        [DependencyProperty] public bool ShowOffsetPresets { get; set; } = true;

        public DualBeamView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Gets the actual data context.
        /// </summary>
        /// <value>
        /// The actual data context.
        /// </value>
        public DualBeamViewModel ActualDataContext
        {
            get
            {
                // Returns null when the DataContext is not a DualBeamViewModel, so callers must
                // handle null.
                return this.DataContext as DualBeamViewModel;
            }
        }

        /// <summary>
        /// Updates the size.
        /// </summary>
        public void UpdateSize()
        {
            // Null-conditional calls skip a display that has not been created yet, such as before
            // InitializeComponent has run.
            FirstPositionerView?.UpdateSize();
            SecondPositionerView?.UpdateSize();
        }

        [Utils.PostSharpCommand]
        public ICommand OpenSettingsCommand
        {
            get; private set;
        }

        public void OpenSettings()
        {
            // The popup shares this view's model, so settings edits act on the same dual-beam
            // instance, or on null.
            var ucSettings = new StabilizationSettingsView
            {
                DataContext = this.ActualDataContext
            };
            this.AddVisualChild(Utils.popUpControl.showControl(ucSettings));
        }
    }
}
