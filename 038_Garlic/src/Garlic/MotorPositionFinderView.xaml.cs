/*
 * Code-behind for a WPF user control: the constructor loads its XAML layout through
 * InitializeComponent, and OnPropertyChanged raises PropertyChanged, using the calling member's
 * name when none is given.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace Garlic
{
    public partial class MotorPositionFinderView : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] String propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public MotorPositionFinderView()
        {
            InitializeComponent();
        }
    }
}
