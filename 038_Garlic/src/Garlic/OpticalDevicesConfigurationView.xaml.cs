/*
 * Code-behind for the view that edits optical device configurations, whose DataContext is expected
 * to be an IEditorViewModel. The constructor loads the XAML, collapses the help expander of the
 * embedded messages view and binds the commands. Renaming pushes the text box's current text into
 * its bound source.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;
using PostSharp.Patterns.Xaml;
using Utils;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for OpticalDevicesConfigurationView.xaml
    /// </summary>
    [DependencyObjectInstanceAspect]
    [DependencyObjectAspect]
    public partial class OpticalDevicesConfigurationView : UserControl, INotifyPropertyChanged
    {
        public OpticalDevicesConfigurationView()
        {
            InitializeComponent();
            // Named elements exist only after InitializeComponent, so the expander must be
            // collapsed after it.
            OnInitMessagesView.MarkdownHelpExpander.IsExpanded = false;
            PostSharpCommandBinder.BindCommands(this);
        }

        #region IEditorEditor DataContext

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Direct cast, so a DataContext of another type throws InvalidCastException.
        /// </summary>
        public IEditorViewModel ActualDataContext => (IEditorViewModel) this.DataContext;

        #endregion

        [PostSharpCommand]
        public ICommand RenameCurrentOpticalConfigurationCommand
        {
            get => this.renameCurrentOpticalConfigurationCommand;
            private set
            {
                if (Equals(RenameCurrentOpticalConfigurationCommand, value)) return;
                this.renameCurrentOpticalConfigurationCommand = value;
                OnPropertyChanged("RenameCurrentOpticalConfigurationCommand");
            }
        }

        private ICommand renameCurrentOpticalConfigurationCommand;

        /// <summary>
        /// Writes the typed name to the source immediately, whatever the binding's own update
        /// trigger is; if Text has no binding, GetBindingExpression returns null and this call
        /// throws.
        /// </summary>
        public void RenameCurrentOpticalConfiguration() => ConfigurationNameTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
    }
}
