/*
 * Code-behind for a settings control that, once loaded, gives keyboard focus to the step-size text
 * box with the caret after its text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Garlic {
    public partial class MotorSettingsView {
        /// <summary>
        /// Null when the DataContext is not a MotorClientViewModel.
        /// </summary>
        public MotorClientViewModel ActualDataContext => DataContext as MotorClientViewModel;

        public MotorSettingsView() {
            InitializeComponent();
        }

        private void  ThisUserControl_Loaded(object sender, RoutedEventArgs e) {
            // BeginInvoke queues the focus work on the dispatcher, so it runs after the Loaded
            // handler returns rather than inside it.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                sliderStepSizeBox.Focus();
                Keyboard.Focus(sliderStepSizeBox);
                // Setting the caret index to Text.Length puts it after the last character, so
                // typing appends to the current value.
                if (sliderStepSizeBox.Text != null) sliderStepSizeBox.CaretIndex = sliderStepSizeBox.Text.Length;
            }));
        }
    }
}
