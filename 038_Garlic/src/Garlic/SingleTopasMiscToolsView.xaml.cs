/*
 * Code-behind of the misc tools view: it binds its command property before loading the XAML and
 * opens a non-modal window showing ConfigurationRestoreView over the view model in DataContext,
 * titled with the connected serial number.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Utils;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for SingleTopasMiscToolsView.xaml
    /// </summary>
    public partial class SingleTopasMiscToolsView : UserControl
    {
        /// <summary>
        /// Null unless DataContext is a SingleTopasMiscToolsViewModel, which
        /// ShowConfigurationHistory needs.
        /// </summary>
        public SingleTopasMiscToolsViewModel ActualDataContext => DataContext as SingleTopasMiscToolsViewModel;

        public SingleTopasMiscToolsView()
        {
            PostSharpCommandBinder.BindCommands(this);
            InitializeComponent();
        }

        [PostSharpCommand]
        public ICommand ShowConfigurationHistoryCommand { get; private set; }

        public void ShowConfigurationHistory()
        {
            var window = new SimpleMetroWindow(new ConfigurationRestoreView(ActualDataContext))
            {
                Title = "Configuration history of " + ActualDataContext.ServicesProvider.SerialNumber
            };
            window.Show();
            window.Activate();
        }
    }
}
