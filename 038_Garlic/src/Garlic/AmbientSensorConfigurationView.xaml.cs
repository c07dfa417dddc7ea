using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Mint.Sensing;
using PostSharp.Patterns.Xaml;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for AmbientSensorConfigurationView.xaml
    /// </summary>
    public partial class AmbientSensorConfigurationView : UserControl, INotifyPropertyChanged
    {

        /// <summary>
        /// PostSharp turns this auto-property into a dependency property so it can be bound from
        /// XAML; changes invoke OnEditorViewModelChanged by naming convention.
        /// </summary>
        [DependencyProperty]
        public EditorViewModel EditorViewModel { get; set; }

        /// <summary>
        /// Called by the dependency-property aspect after EditorViewModel changes; this view needs
        /// no reaction.
        /// </summary>
        private void OnEditorViewModelChanged( )
        {
        }

        //==========================================================================================
        // INotifyPropertyChanged


        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        //==========================================================================================
        public AmbientSensorConfiguration ActualDataContext
        {
            // Throws InvalidCastException when DataContext is anything other than an
            // AmbientSensorConfiguration; a null DataContext yields null.
            get { return ( (AmbientSensorConfiguration)this.DataContext ); }
        }


        //==========================================================================================
        public AmbientSensorConfigurationView()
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
        }

    }
}
