/*
 * Code-behind for a WPF user control that edits a power meter configuration through a
 * PowerMeterConfigurationViewModel. That view model is built from the DataContext, cast to
 * PowerMeterConfiguration, and from the power meters service reached through EditorViewModel. It
 * is rebuilt when either value changes, as long as DataContext is not null. The ViewModel setter
 * raises PropertyChanged so that bindings pick up each new instance. ShowImportCalibration opens a
 * separate window that shares the current view model.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Mint.Sensing;
using System.Windows.Input;
using Utils;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for PowerMeterConfigurationView.xaml
    /// </summary>
    public partial class PowerMeterConfigurationView : UserControl, INotifyPropertyChanged
    {

        public static readonly DependencyProperty EditorViewModelProperty = DependencyProperty.Register(
            nameof(EditorViewModel), typeof(EditorViewModel), typeof(PowerMeterConfigurationView),
            new PropertyMetadata(null, (d, e) => ((PowerMeterConfigurationView)d).OnEditorViewModelChanged()));

        public EditorViewModel EditorViewModel
        {
            get { return (EditorViewModel)GetValue(EditorViewModelProperty); }
            set { SetValue(EditorViewModelProperty, value); }
        }

        private void OnEditorViewModelChanged( )
        {
            if ( this.DataContext != null )
            {
                // The service is passed as null when EditorViewModel or its ServicesProvider is
                // null. For example, if DataContext is set first, a view model with a null service
                // is built; when EditorViewModel arrives later, this line replaces it with one
                // holding the real service.
                this.ViewModel = new PowerMeterConfigurationViewModel( this.ActualDataContext, this.EditorViewModel?.ServicesProvider?.PowerMetersService );
            }
        }

//==========================================================================================
// INotifyPropertyChanged


        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        private PowerMeterConfigurationViewModel _pcvm;

        public PowerMeterConfigurationViewModel ViewModel
        {
            get
            {
                return _pcvm;
            }

            set
            {
                // Skips both the assignment and the notification when the value equals the current
                // one, and two nulls count as equal.
                if (object.Equals(_pcvm, value))
                    return;

                _pcvm = value;
                // The literal name must match the property name, or bindings to ViewModel will not
                // refresh.
                OnPropertyChanged("ViewModel");
            }

        }

        public PowerMeterConfiguration ActualDataContext
        {
            get { return ( (PowerMeterConfiguration)this.DataContext ); }
        }


        //==========================================================================================
        public PowerMeterConfigurationView()
        {
            // Runs on this instance before the XAML is loaded.
            PostSharpCommandBinder.BindCommands(this);
            InitializeComponent();
        }

        [PostSharpCommand]
        public ICommand ShowImportCalibrationCommand { get; private set; }

        public void ShowImportCalibration()
        {
            // The window receives the ViewModel instance that is current at this moment. If
            // ViewModel is replaced later, the open window keeps the old instance.
            var window = new SimpleMetroWindow(new ImportPowerMeterCalibrationView { DataContext = ViewModel })
            {
                // Requires a non-null PowerMeterConfiguration DataContext; otherwise reading Name
                // throws.
                Title = "Import calibration of " + ActualDataContext.Name
            };
            // Show is non-modal and returns at once, and Activate brings the new window to the
            // front.
            window.Show();
            window.Activate();
        }

        //------------------------------------------------------------------------------------------
        private void HandleUserControlLoadedEvent( object sender, RoutedEventArgs e )
        {
        }

        //------------------------------------------------------------------------------------------
        private void HandleIsVisibleChanged( object sender, DependencyPropertyChangedEventArgs e )
        {   
        }

        //------------------------------------------------------------------------------------------
        private void ThisUserControl_DataContextChanged( object sender, DependencyPropertyChangedEventArgs e )
        {
            // When DataContext becomes null, the previous ViewModel is left in place instead of
            // being cleared.
            if ( this.DataContext != null )
            {
                this.ViewModel = new PowerMeterConfigurationViewModel( this.ActualDataContext, this.EditorViewModel?.ServicesProvider?.PowerMetersService );

            }
        }

    }
}
