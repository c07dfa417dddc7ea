/*
 * Declares a user control whose NewMotorData property raises PropertyChanged only when a different
 * value is assigned, so any bound element refreshes just on real changes.
 */
using BasicLaserInterface;
using Newtonsoft.Json.Linq;
using PostSharp.Patterns.Xaml;
using System;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;

namespace Garlic
{
    using Mint.Services;

    /// <summary>
    /// Interaction logic for SelectMotorView.xaml
    /// </summary>
    public partial class SelectMotorView : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        Mint.Services.MotorData newMotorData;
        MotorData NewMotorData
        {
            get
            {
                return newMotorData;
            }
            set
            {
                // object.Equals also handles null on either side, so assigning an equal value or
                // null over null sends no notification.
                if (object.Equals(newMotorData, value)) return;
                this.newMotorData = value;
                // CallerMemberName supplies "NewMotorData" as the changed property name.
                OnPropertyChanged();
            }
        }

        public SelectMotorView()
        {
            this.InitializeComponent();
        }

    }

}
