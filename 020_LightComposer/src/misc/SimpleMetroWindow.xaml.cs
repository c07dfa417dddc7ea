/*
 * Wraps any UIElement in a MahApps MetroWindow and implements IShowDialog on top of it. Code
 * holding the window can then show yes/no, information, error and text-input dialogs over it. The
 * dialog methods are explicit interface implementations, reachable only through an IShowDialog
 * reference, and all of them turn off the show and hide animations. CloseWindowCommand gives bound
 * controls a way to close the window.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Garlic;
using System.Runtime.CompilerServices;
using EvmeVia.Abstractions;

namespace LightComposer.misc
{
    public partial class SimpleMetroWindow : MetroWindow, IShowDialog, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public SimpleMetroWindow(UIElement control)
        {
            // InitializeComponent must run first because contentControl is created from the XAML
            // markup.
            InitializeComponent();
            contentControl.Content = control;
            CloseWindowCommand = new RelayCommand(obj => CloseWindow());
        }

        public void SetNonResizing()
        {
            // Manual sizing stops the window from growing to fit its content, and the 10000 limits
            // lift any smaller maximum size.
            SizeToContent = System.Windows.SizeToContent.Manual;
            MaxHeight = 10000;
            MaxWidth = 10000;
        }

        private ICommand _closeWindowCommand;
        public ICommand CloseWindowCommand
        {
            get { return _closeWindowCommand; }
            private set
            {
                // Skips the notification when the same command is assigned again.
                if (Equals(_closeWindowCommand, value)) return;
                _closeWindowCommand = value;
                OnPropertyChanged();
            }
        }

        public void CloseWindow()
        {
            Close();
        }

        async Task<bool> IShowDialog.AskForConfirmationAsync(string title, string message)
        {
            // Focus starts on the No button rather than Yes.
            var settings = new MetroDialogSettings()
            {
                AffirmativeButtonText = "Yes",
                NegativeButtonText = "No",
                AnimateHide = false,
                AnimateShow = false,
                DefaultButtonFocus = MessageDialogResult.Negative,
            };

            var result = await DialogManager.ShowMessageAsync(this, title, message,
                MessageDialogStyle.AffirmativeAndNegative, settings);
            // Returns true only when the Yes button was chosen; every other result gives false.
            return result == MessageDialogResult.Affirmative;
        }

        async Task IShowDialog.ShowInformationAsync(string title, string message)
        {
            var settings = new MetroDialogSettings()
            {
                AnimateHide = false,
                AnimateShow = false,
                DefaultButtonFocus = MessageDialogResult.Affirmative,
            };
            await DialogManager.ShowMessageAsync(this, title, message, MessageDialogStyle.Affirmative, settings);

        }

        async Task IShowDialog.ShowErrorAsync(string message)
        {
            var settings = new MetroDialogSettings()
            {
                AnimateHide = false,
                AnimateShow = false,
                DefaultButtonFocus = MessageDialogResult.Affirmative,
            };
            // The title is fixed to "Error..", so callers supply only the message.
            await DialogManager.ShowMessageAsync(this, "Error..", message, MessageDialogStyle.Affirmative, settings);
        }

        async Task<string> IShowDialog.GetUserInputAsync(string title, string message, string defaultText)
        {
            var settings = new MetroDialogSettings()
            {
                AffirmativeButtonText = "OK",
                DefaultText = defaultText,
                NegativeButtonText = "Cancel",
                AnimateHide = false,
                AnimateShow = false,
            };
            // The text box starts out holding defaultText, and the value from ShowInputAsync is
            // returned unchanged.
            return await DialogManager.ShowInputAsync(this, title, message, settings);
        }
    }
}
