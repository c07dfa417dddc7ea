// Stands in for MahApps.Metro's DialogManager (not served): the message, input, login and progress
// dialogs of a MetroWindow, shown as plain WPF dialog windows (PlainDialogWindow). Each call may come
// from any thread; the dialog is made on the window's own thread.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls.Dialogs
{
    public static class DialogManager
    {
        /// <summary>
        /// Affirmative or Negative for the button pressed; Canceled when the dialog is closed
        /// otherwise. The button named by DefaultButtonFocus has the focus and answers Enter; the
        /// negative button answers Escape.
        /// </summary>
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            return OnWindowThread(window, () =>
            {
                settings = settings ?? new MetroDialogSettings();
                var dialog = new PlainDialogWindow(window, title, message, settings);
                var hasNegative = style == MessageDialogStyle.AffirmativeAndNegative;
                var negativeIsDefault = hasNegative && settings.DefaultButtonFocus == MessageDialogResult.Negative;
                var affirmative = dialog.AddButton(settings.AffirmativeButtonText, MessageDialogResult.Affirmative, !negativeIsDefault, false);
                Button negative = null;
                if (hasNegative)
                    negative = dialog.AddButton(settings.NegativeButtonText, MessageDialogResult.Negative, negativeIsDefault, true);
                return dialog.ShowAsync(negativeIsDefault ? negative : affirmative);
            });
        }

        /// <summary>
        /// The text entered, starting from DefaultText, when the affirmative button (or Enter) closes
        /// the dialog; null when it is cancelled or closed.
        /// </summary>
        public static Task<string> ShowInputAsync(this MetroWindow window, string title, string message, MetroDialogSettings settings = null)
        {
            return OnWindowThread(window, async () =>
            {
                settings = settings ?? new MetroDialogSettings();
                var input = new TextBox { Text = settings.DefaultText ?? "", MinWidth = 300 };
                input.SelectAll();
                var dialog = new PlainDialogWindow(window, title, message, settings, input);
                dialog.AddButton(settings.AffirmativeButtonText, MessageDialogResult.Affirmative, true, false);
                dialog.AddButton(settings.NegativeButtonText, MessageDialogResult.Negative, false, true);
                var result = await dialog.ShowAsync(input);
                return result == MessageDialogResult.Affirmative ? input.Text : null;
            });
        }

        /// <summary>
        /// The user name and password entered when the login button (or Enter) closes the dialog;
        /// null when the dialog is closed otherwise.
        /// </summary>
        public static Task<LoginDialogData> ShowLoginAsync(this MetroWindow window, string title, string message, LoginDialogSettings settings = null)
        {
            return OnWindowThread(window, async () =>
            {
                settings = settings ?? new LoginDialogSettings();
                var username = new TextBox { Text = settings.InitialUsername ?? "", MinWidth = 300, Margin = new Thickness(0, 0, 0, 4) };
                var password = new PasswordBox { MinWidth = 300 };
                var fields = new StackPanel();
                fields.Children.Add(new TextBlock { Text = "Username" });
                fields.Children.Add(username);
                fields.Children.Add(new TextBlock { Text = "Password" });
                fields.Children.Add(password);
                var dialog = new PlainDialogWindow(window, title, message, settings, fields);
                dialog.AddButton(settings.AffirmativeButtonText, MessageDialogResult.Affirmative, true, false);
                var result = await dialog.ShowAsync(string.IsNullOrEmpty(username.Text) ? (UIElement)username : password);
                return result == MessageDialogResult.Affirmative
                    ? new LoginDialogData { Username = username.Text, Password = password.Password }
                    : null;
            });
        }

        /// <summary>
        /// Opens a progress dialog (indeterminate until a progress is set) and returns its controller
        /// at once; the dialog stays open until the controller closes it. A cancelable dialog has a
        /// cancel button, which, like closing the window, only marks the controller as canceled.
        /// </summary>
        public static Task<ProgressDialogController> ShowProgressAsync(this MetroWindow window, string title, string message,
            bool isCancelable = false, MetroDialogSettings settings = null)
        {
            return OnWindowThread(window, () =>
            {
                settings = settings ?? new MetroDialogSettings();
                var progressBar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 8, IsIndeterminate = true };
                var dialog = new PlainDialogWindow(window, title, message, settings, progressBar) { CanUserClose = false };
                var controller = new ProgressDialogController(dialog, progressBar);
                if (isCancelable)
                {
                    var cancel = dialog.AddButton(settings.NegativeButtonText, null, false, true);
                    cancel.Click += (s, e) =>
                    {
                        cancel.IsEnabled = false;
                        controller.MarkCanceled();
                    };
                    dialog.UserCloseRequested += (s, e) =>
                    {
                        cancel.IsEnabled = false;
                        controller.MarkCanceled();
                    };
                }
                dialog.ShowAsync(null);
                return Task.FromResult(controller);
            });
        }

        private static Task<T> OnWindowThread<T>(MetroWindow window, Func<Task<T>> show)
        {
            if (window == null)
                throw new ArgumentNullException(nameof(window));
            return window.Dispatcher.CheckAccess() ? show() : window.Dispatcher.Invoke(show);
        }
    }
}
