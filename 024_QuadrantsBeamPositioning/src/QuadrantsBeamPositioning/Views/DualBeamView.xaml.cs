/*
 * Hosts a dual-beam WPF control whose view model is read from its DataContext. Two bool dependency
 * properties, defaulting to false and true, can be set from XAML. Resize requests are forwarded to
 * two child positioner views. A settings command opens a stabilization settings popup that shares
 * the same view model.
 */
using PostSharp.Patterns.Xaml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PostSharp.Patterns.Model;
using QuadrantsBeamPositioning.Beam;

namespace QuadrantsBeamPositioning.Views
{
    /// <summary>
    /// Interaction logic for DualBeamView.xaml
    /// </summary>
    [NotifyPropertyChanged]
    public partial class DualBeamView : UserControl
    {
        public static readonly DependencyProperty ShowAsSimpleProperty =
            DependencyProperty.Register(nameof(ShowAsSimple), typeof(bool), typeof(DualBeamView), new PropertyMetadata(false));

        public static readonly DependencyProperty ShowOffsetPresetsProperty =
            DependencyProperty.Register(nameof(ShowOffsetPresets), typeof(bool), typeof(DualBeamView), new PropertyMetadata(true));

        public bool ShowAsSimple
        {
            get { return (bool)GetValue(ShowAsSimpleProperty); }
            set { SetValue(ShowAsSimpleProperty, value); }
        }

        public bool ShowOffsetPresets
        {
            get { return (bool)GetValue(ShowOffsetPresetsProperty); }
            set { SetValue(ShowOffsetPresetsProperty, value); }
        }

        public DualBeamView()
        {
            InitializeComponent();
            // OpenSettingsCommand has only a private setter, so it is left for this binder call to
            // assign, after the XAML is loaded.
            Utils.PostSharpCommandBinder.BindCommands(this);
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
                // The "as" cast yields null when DataContext is unset or of another type, and
                // callers such as OpenSettings pass that null on.
                return this.DataContext as DualBeamViewModel;
            }
        }

        /// <summary>
        /// Updates the size.
        /// </summary>
        public void UpdateSize()
        {
            // The null-conditional calls skip a positioner view that is not yet created.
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
            var ucSettings = new StabilizationSettingsView
            {
                DataContext = this.ActualDataContext
            };
            // The popup returned by showControl is attached as a visual child of this control.
            this.AddVisualChild(Utils.popUpControl.showControl(ucSettings));
        }
    }
}
