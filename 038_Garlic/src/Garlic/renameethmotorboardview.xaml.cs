/*
 * Code-behind for a WPF user control that raises property-change notifications and exposes its
 * DataContext as RenameEthMotorBoardViewModel; the constructor loads the XAML.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
namespace Garlic
{
    /// <summary>
    /// Interaction logic for RenameEthMotorBoardView.xaml
    /// </summary>
    public partial class RenameEthMotorBoardView : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// A DataContext of any other type throws InvalidCastException here, and a null DataContext
        /// gives null.
        /// </summary>
        public RenameEthMotorBoardViewModel ActualDataContext => (RenameEthMotorBoardViewModel)DataContext;

        public RenameEthMotorBoardView()
        {
            InitializeComponent();
        }
    }
}
