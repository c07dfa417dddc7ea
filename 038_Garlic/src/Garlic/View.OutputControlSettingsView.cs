using System.ComponentModel;
using System.Runtime.CompilerServices;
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
        /// CallerMemberName fills in the calling property's name, so the setters pass no argument
        /// and the event names the property that changed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public OutputControlSettingsView()
            : base()
        {
            this.InitializeComponent();
        }

        private bool showIgnoreSeparationControl;
        [DependencyProperty]
        public bool ShowIgnoreSeparationControl
        {
            get { return this.showIgnoreSeparationControl; }
            set
            {
                // Returning early on an unchanged value stops PropertyChanged from firing for
                // no-op sets, so bound views are not refreshed needlessly.
                if (this.showIgnoreSeparationControl == value)
                {
                    return;
                }
                this.showIgnoreSeparationControl = value;
                this.OnPropertyChanged();
            }
        }

        private bool showDontTouchShutterControl;
        [DependencyProperty]
        public bool ShowDontTouchShutterControl
        {
            get { return this.showDontTouchShutterControl; }
            set
            {
                // Same guard as above: notify only on a real change.
                if (this.showDontTouchShutterControl == value)
                {
                    return;
                }
                this.showDontTouchShutterControl = value;
                this.OnPropertyChanged();
            }
        }
    }
}
