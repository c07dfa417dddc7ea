using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Mint.Sensing;
using PostSharp.Patterns.Xaml;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for PowerMeterConfigurationView.xaml
    /// </summary>
    public partial class PowerMeterConfigurationView : UserControl, INotifyPropertyChanged
    {

        [DependencyProperty]
        public EditorViewModel EditorViewModel { get; set; }

        /// <summary>
        /// Either EditorViewModel or DataContext may be set first, so both change handlers rebuild
        /// the view model; whichever arrives last supplies the complete pair.
        /// </summary>
        private void OnEditorViewModelChanged( )
        {
            if ( this.DataContext != null )
            {
                // A missing EditorViewModel or ServicesProvider passes a null service rather than
                // skipping construction.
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
                // Raises PropertyChanged only when the new value differs by object.Equals.
                if (object.Equals(_pcvm, value))
                    return;

                _pcvm = value;
                OnPropertyChanged("ViewModel");
            }

        }

        public PowerMeterConfiguration ActualDataContext
        {
            // Throws if DataContext is not a PowerMeterConfiguration; returns null for a null
            // DataContext, though the callers check for null first.
            get { return ( (PowerMeterConfiguration)this.DataContext ); }
        }


        //==========================================================================================
        public PowerMeterConfigurationView()
        {
            InitializeComponent();

            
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
            // A null DataContext leaves the previous view model in place.
            if ( this.DataContext != null )
            {
                this.ViewModel = new PowerMeterConfigurationViewModel( this.ActualDataContext, this.EditorViewModel?.ServicesProvider?.PowerMetersService );

            }
        }

    }
}
