/*
 * A WPF user control that keeps a set of info-view preferences and a saved-motor-positions view
 * model, and raises PropertyChanged when either changes through its setter. Preferences start as a
 * default instance, and ApplyUserPrefernces replaces them, rejecting null. A right-click on a
 * button passes that element's DataContext to the control's DefaultInfoViewModel, so the control's
 * DataContext must be of that type.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mint.Services;
using Garlic.UserPreferences;

namespace Garlic
{
    public partial class DefaultInfoView : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public InfoViewUserPreferences Preferences
        {
            get { return _preferences; }
            set
            {
                // Setting an equal preferences object returns early, so no change notification is
                // raised.
                if (Equals(_preferences, value)) return;
                _preferences = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// The 'as' cast yields null when DataContext is unset or of another type, rather than
        /// throwing.
        /// </summary>
        public DefaultInfoViewModel ActualDataContext => this.DataContext as DefaultInfoViewModel;

        #region set and get User Preferences
        public InfoViewUserPreferences GetPreferences()
        {
            return Preferences;
        }

        public void ApplyUserPrefernces(InfoViewUserPreferences pref)
        {
            if (pref == null) throw new ArgumentNullException(nameof(pref), "pref is null.");
            Preferences = pref;
        }
        #endregion

        public SavedMotorPositionsViewModel MotorPositionsSaverViewModel
        {
            get { return (SavedMotorPositionsViewModel)GetValue(MotorPositionsSaverViewModelProperty); }
            set
            {
                // This setter runs only for assignments in code; bindings write through SetValue
                // directly, so they skip this notification.
                if (Equals(MotorPositionsSaverViewModel, value)) return;
                SetValue(MotorPositionsSaverViewModelProperty, value);
                OnPropertyChanged();
            }
        }

        public static readonly DependencyProperty MotorPositionsSaverViewModelProperty =
            DependencyProperty.Register("MotorPositionsSaverViewModel", typeof(SavedMotorPositionsViewModel),
                typeof(DefaultInfoView), new PropertyMetadata(null));

        private InfoViewUserPreferences _preferences = new InfoViewUserPreferences();

        public DefaultInfoView()
        {
            InitializeComponent();
        }

        private void Button_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The clicked element's own DataContext is forwarded, and ActualDataContext must not
            // be null here or the call throws a NullReferenceException.
            var data = (sender as FrameworkElement).DataContext;
            ActualDataContext.ShowPresetOptions(data);
        }
    }
}
