/*
 * A WPF user control with two boolean dependency properties, both false by default, that parent
 * XAML can set or bind to choose which output controls show. Each property's change callback
 * raises PropertyChanged under the property's own name, so listeners get the change both from the
 * dependency property system and from INotifyPropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Patterns.Xaml;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for OutputControlSettingsView.xaml
    /// </summary>
    [DependencyObjectAspect]
    public partial class OutputControlSettingsView : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The callbacks pass nameof explicitly because, from inside a lambda, CallerMemberName
        /// would not supply the property name.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public OutputControlSettingsView()
            : base()
        {
            // Loads the XAML markup; named child elements are not usable before this call.
            this.InitializeComponent();
        }

        // The changed callback runs only when the value really changes, which stops
        // PropertyChanged from firing for no-op sets, so bound views are not refreshed needlessly.
        public static readonly DependencyProperty ShowIgnoreSeparationControlProperty =
            DependencyProperty.Register(nameof(ShowIgnoreSeparationControl), typeof(bool), typeof(OutputControlSettingsView),
                new PropertyMetadata(false, (d, e) => ((OutputControlSettingsView)d).OnPropertyChanged(nameof(ShowIgnoreSeparationControl))));

        public bool ShowIgnoreSeparationControl
        {
            get { return (bool)GetValue(ShowIgnoreSeparationControlProperty); }
            // Setting through SetValue is what makes the registered callback raise
            // PropertyChanged.
            set { SetValue(ShowIgnoreSeparationControlProperty, value); }
        }

        /// <summary>
        /// Same pattern as above, with its own property name raised.
        /// </summary>
        public static readonly DependencyProperty ShowDontTouchShutterControlProperty =
            DependencyProperty.Register(nameof(ShowDontTouchShutterControl), typeof(bool), typeof(OutputControlSettingsView),
                new PropertyMetadata(false, (d, e) => ((OutputControlSettingsView)d).OnPropertyChanged(nameof(ShowDontTouchShutterControl))));

        public bool ShowDontTouchShutterControl
        {
            get { return (bool)GetValue(ShowDontTouchShutterControlProperty); }
            set { SetValue(ShowDontTouchShutterControlProperty, value); }
        }
    }
}
