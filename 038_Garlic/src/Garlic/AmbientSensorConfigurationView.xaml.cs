/*
 * Code-behind for a WPF user control that edits an ambient sensor configuration. It registers an
 * EditorViewModel dependency property that XAML can bind, and gives typed access to the
 * DataContext as an AmbientSensorConfiguration. It also supplies a PropertyChanged helper for
 * binding notifications.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Mint.Sensing;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for AmbientSensorConfigurationView.xaml
    /// </summary>
    public partial class AmbientSensorConfigurationView : UserControl, INotifyPropertyChanged
    {

        /// <summary>
        /// Registered with a null default and no change callback, so assigning this property runs
        /// no code in this class.
        /// </summary>
        public static readonly DependencyProperty EditorViewModelProperty = DependencyProperty.Register(
            nameof(EditorViewModel), typeof(EditorViewModel), typeof(AmbientSensorConfigurationView), new PropertyMetadata(null));

        public EditorViewModel EditorViewModel
        {
            get { return (EditorViewModel)GetValue(EditorViewModelProperty); }
            set { SetValue(EditorViewModelProperty, value); }
        }

        //==========================================================================================
        // INotifyPropertyChanged


        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call means raising the event with no subscribers does nothing
            // rather than throwing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        //==========================================================================================
        public AmbientSensorConfiguration ActualDataContext
        {
            // This is a direct cast, so a DataContext of any other type throws
            // InvalidCastException, while a null DataContext simply yields null.
            get { return ( (AmbientSensorConfiguration)this.DataContext ); }
        }


        //==========================================================================================
        public AmbientSensorConfigurationView()
        {
            // Loads the XAML markup; named elements and handlers declared there exist only after
            // this returns.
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
