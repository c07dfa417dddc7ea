/*
 * Hosts the settings view for a single power feedback. It builds a
 * PowerFeedbackConfigurationViewModel from the PowerFeedbackConfiguration in DataContext and the
 * power-feedbacks service reached through the EditorViewModel dependency property. Both a
 * DataContext change and an EditorViewModel change rebuild the view model, so the two can arrive
 * in either order. The result is published through the ViewModel property, which raises
 * PropertyChanged for bindings.
 */
namespace Garlic
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;

    using PostSharp.Patterns.Xaml;

    using Mint.Sensing;

    /// <summary>
    /// Interaction logic for PowerFeedbackConfigurationView.xaml
    /// </summary>
    [DependencyObjectAspect]
    public partial class PowerFeedbackConfigurationView : UserControl, INotifyPropertyChanged
    {
        #region Events and Notifications

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// Casts rather than using as, so a DataContext of any other type throws
        /// InvalidCastException, while a null DataContext gives null.
        /// </summary>
        public PowerFeedbackConfiguration ActualDataContext => (PowerFeedbackConfiguration)DataContext;


        #region EditorViewModel  DependencyProperty

        /// <summary>
        /// The change callback sends every new value, including null, to OnEditorViewModelChanged,
        /// so the view model picks up the service once the editor is known.
        /// </summary>
        public static readonly DependencyProperty EditorViewModelProperty = DependencyProperty.Register(
            nameof(EditorViewModel), typeof(EditorViewModel), typeof(PowerFeedbackConfigurationView),
            new PropertyMetadata(null, (d, e) => ((PowerFeedbackConfigurationView)d).OnEditorViewModelChanged()));

        public EditorViewModel EditorViewModel
        {
            get { return (EditorViewModel)GetValue(EditorViewModelProperty); }
            set { SetValue(EditorViewModelProperty, value); }
        }
        /// <summary>
        /// Does nothing while DataContext is null; the DataContextChanged handler builds the view
        /// model later. A missing editor or ServicesProvider passes a null service through the ?.
        /// chain.
        /// </summary>
        private void OnEditorViewModelChanged()
        {
            if (DataContext != null)
                ViewModel = new PowerFeedbackConfigurationViewModel(ActualDataContext, EditorViewModel?.ServicesProvider?.PowerFeedbacksService);
        }

       #endregion

        public PowerFeedbackConfigurationView()
            : base()
        {
            InitializeComponent();
        }

        private void HandleUserControlLoadedEvent(object sender, RoutedEventArgs e)
        {

        }

        private void HandleIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        /// <summary>
        /// For example, if DataContext is set while EditorViewModel is still null, the view model
        /// gets a null service and its commands stay disabled; setting EditorViewModel afterwards
        /// replaces it with one that holds the service.
        /// </summary>
        private void ThisUserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if(DataContext != null)
                ViewModel = new PowerFeedbackConfigurationViewModel(ActualDataContext, EditorViewModel?.ServicesProvider?.PowerFeedbacksService);
        }

        #region ViewModel

        private PowerFeedbackConfigurationViewModel powerMeasurementsViewModel;
        public PowerFeedbackConfigurationViewModel ViewModel
        {
            get { return powerMeasurementsViewModel; }
            set
            {
                // Object.Equals accepts null on either side, and assigning the same instance again
                // raises no notification.
                if (!System.Object.Equals(powerMeasurementsViewModel, value))
                {
                    powerMeasurementsViewModel = value;
                    OnPropertyChanged(nameof(ViewModel));
                }
            }
        }
        #endregion

    }
}
