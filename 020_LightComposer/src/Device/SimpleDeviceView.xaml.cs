/*
 * Code-behind for a device panel where wavelength and GDD values are shown in display elements and
 * edited in separate entry boxes, plus popups for interaction selection and device settings.
 * Clicking a display grid or focusing its placeholder box sets IsEnteringWavelength or
 * IsEnteringGDD and moves focus to the matching entry box. Focus loss, or the mouse leaving an
 * unfocused box, clears the flag again. Each flag and command change raises PropertyChanged so
 * listeners can react.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Garlic;
using LightComposer.Device;
using EvmeVia.Abstractions;

namespace LightComposer.Device
{
    public partial class SimpleDeviceView : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public SimpleDeviceView()
        {
            ShowInteractionsSelectorCommand = new RelayCommand(obj => ShowInteractionsSelector());
            ShowSettingsControlCommand = new RelayCommand(obj => ShowSettingsControl());
            InitializeComponent();
            
            // The command assignments above ran before any handler could subscribe, so these
            // notifications are raised again after InitializeComponent.
            OnPropertyChanged(nameof(ShowInteractionsSelectorCommand));
            OnPropertyChanged(nameof(ShowSettingsControlCommand));
        }

        /// <summary>
        /// Null when the DataContext is missing or not a DeviceViewModel; the right-click handlers
        /// that use null-conditional access then do nothing.
        /// </summary>
        private DeviceViewModel ActualDataContext => this.DataContext as DeviceViewModel;
        
        /// <summary>
        /// A box that becomes visible while holding logical but not keyboard focus gets keyboard
        /// focus back so typing reaches it. Hiding the box clears keyboard focus so keys don't go
        /// to an invisible box.
        /// </summary>
        private void WavelengthEntryBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var textBox = (TextBox)sender;
            if (textBox.Visibility == Visibility.Visible)
            {
                if (textBox.IsFocused && !textBox.IsKeyboardFocused)
                {
                    textBox.Focus();
                    Keyboard.Focus(textBox);
                }
            }
            else
            {
                Keyboard.ClearFocus();
            }
        }

        #region Settings

        private ICommand _showInteractionsSelectorCommand;

        public ICommand ShowInteractionsSelectorCommand
        {
            get { return _showInteractionsSelectorCommand; }
            private set
            {
                // The equality guard means assigning the same command again raises no
                // notification.
                if (Equals(_showInteractionsSelectorCommand, value)) return;

                _showInteractionsSelectorCommand = value;
                OnPropertyChanged(nameof(ShowInteractionsSelectorCommand));
            }
        }

        public void ShowInteractionsSelector()
        {
            // Requires a DeviceViewModel DataContext whose Topas casts to LeanLocator; otherwise
            // the cast or the member access throws before any popup is shown.
            var popup = new InteractionSelectionView()
                            { DataContext = ((LeanLocator)ActualDataContext.Topas).OutputControlViewModel };
            // Whatever showControl returns for the popup is added as a visual child of this
            // control.
            this.AddVisualChild(Utils.popUpControl.showControl(popup));
        }

        private ICommand _showSettingsControlCommand;

        public ICommand ShowSettingsControlCommand
        {
            get { return _showSettingsControlCommand; }
            private set
            {
                if (Equals(_showSettingsControlCommand, value)) return;

                _showSettingsControlCommand = value;
                OnPropertyChanged(nameof(ShowSettingsControlCommand));
            }
        }

        public void ShowSettingsControl()
        {
            var dataContext = ActualDataContext;
            // The settings popup shares this view's own view model instead of a separate one.
            var popup = new DeviceSettingsView() { DataContext = dataContext };
            this.AddVisualChild(Utils.popUpControl.showControl(popup));
        }



        #endregion

        #region wavelength

        /// <summary>
        /// Marking the preview event handled stops the press from tunnelling further or bubbling as
        /// MouseDown, so only the entry box takes it.
        /// </summary>
        private void FakeWavelengthGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            IsEnteringWavelength = true;
            WavelengthEntryBox.Focus();
            e.Handled = true;
        }

        /// <summary>
        /// Tabbing onto the placeholder box takes the same route as a click, passing focus to the
        /// real entry box.
        /// </summary>
        private void FakeWavelengthTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            IsEnteringWavelength = true;
            WavelengthEntryBox.Focus();
        }

        private bool _isEnteringWavelength;
        /// <summary>
        /// True while the wavelength entry box is in use; set by the click, focus and GotFocus
        /// handlers, cleared by LostFocus or by the mouse leaving an unfocused box.
        /// </summary>
        public bool IsEnteringWavelength
        {
            get => _isEnteringWavelength;
            private set
            {
                if (_isEnteringWavelength == value) return;
                _isEnteringWavelength = value;
                OnPropertyChanged(nameof(IsEnteringWavelength));
            }
        }
        private bool _isEnteringGDD = false;

        public bool IsEnteringGDD
        {
            get => _isEnteringGDD;
            private set
            {
                if (_isEnteringGDD == value) return;
                _isEnteringGDD = value;
                OnPropertyChanged(nameof(IsEnteringGDD));
            }
        }

        private void WavelengthTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            var nEntryBox = (Utils.NumericTextBox)sender;
            IsEnteringWavelength = true;
            // A text of exactly "-1" is cleared on focus so the user starts from an empty box; a
            // value such as "800" stays as it is.
            if (nEntryBox.Text == "-1")
                {
                    nEntryBox.SelectAll();
                    nEntryBox.Clear();
                }
        }

        private void WavelengthTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            IsEnteringWavelength = false;
        }

        private void WavelengthTextBox_MouseLeave(object sender, MouseEventArgs e)
        {
            var tb = (Utils.NumericTextBox)sender;
            // Leaving with the mouse ends entry mode only if the box has neither logical nor
            // keyboard focus, so a box still being typed in stays open.
            if (!tb.IsFocused && !tb.IsKeyboardFocused && !tb.IsKeyboardFocusWithin)
                IsEnteringWavelength = false;
        }

        private void GDDTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            var nEntryBox = (Utils.NumericTextBox)sender;
            IsEnteringGDD = true;
            // The lower-case comparison also clears "NaN" or "NAN".
            if (nEntryBox.Text.ToLowerInvariant() == "nan")
            {
                nEntryBox.SelectAll();
                nEntryBox.Clear();
            }
        }

        private void GDDTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            IsEnteringGDD = false;
        }

        private void GDDTextBox_MouseLeave(object sender, MouseEventArgs e)
        {
            var tb = (Utils.NumericTextBox)sender;
            if (!tb.IsFocused && !tb.IsKeyboardFocused && !tb.IsKeyboardFocusWithin)
                IsEnteringGDD = false;
        }

        /// <summary>
        /// Same press handling as the wavelength grid, applied to the GDD entry box.
        /// </summary>
        private void FakeGDDGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            IsEnteringGDD = true;
            GDDEntryBox.Focus();
            e.Handled = true;
        }

        private void FakeGDDTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            IsEnteringGDD = true;
            GDDEntryBox.Focus();
        }

        #endregion

        private void Attenuation_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            ActualDataContext?.Attenuator?.ShowExtraMenu();
        }

        private void GDD_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Unlike the attenuation handler, this one requires a DeviceViewModel DataContext.
            ActualDataContext.ShowGDDMenu();
        }

        private void Wavelength_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A right-click on the wavelength opens the same popup as
            // ShowInteractionsSelectorCommand.
            this.ShowInteractionsSelector();
        }
    }
}
