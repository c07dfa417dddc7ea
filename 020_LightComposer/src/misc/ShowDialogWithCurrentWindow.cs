/*
 * Shows MahApps Metro message and input dialogs for the IShowDialog contract, hosted on an open
 * MainWindow. Before each dialog, PrepareWindow finds the active MainWindow, or else any open one,
 * stores it in Window, restores it if minimized and activates it, and the dialog then uses that
 * stored window. When the MockUI command-line setting is on, each method writes its arguments to
 * Trace and returns a fixed answer without touching any window.
 */
using Garlic;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace LightComposer.misc
{
    /// <summary>
    /// garlic relies on WindowHelpers lib, here is a proper implementation
    /// </summary>
    internal class ShowDialogWithCurrentWindow : IShowDialog
    {
        MetroWindow FindWindowOfType<T>(bool mustBeActive) where T : MetroWindow
            => (T)System.Windows.Application.Current.Windows.OfType<T>().Where(w => !mustBeActive || w.IsActive).ToList().FirstOrDefault();

        public MetroWindow ResolveDialogShower()
            => FindWindowMaybeActive(true) ?? FindWindowMaybeActive(false);

        MetroWindow FindWindowMaybeActive(bool active)
            => FindWindowOfType<MainWindow>(active);

        /// <summary>
        /// Shared between PrepareWindow and the dialog calls, so PrepareWindow must run first in
        /// each method.
        /// </summary>
        MetroWindow Window { get; set; }

        static bool NoUI => App.CommandLineParams.MockUI;

        void PrepareWindow()
        {
            // Requires at least one open MainWindow; with none, Window is null and the next line
            // throws.
            Window = ResolveDialogShower();
            // Restoring from minimized before activating brings the dialog's host window back into
            // view.
            if (Window.WindowState == System.Windows.WindowState.Minimized)
                Window.WindowState = System.Windows.WindowState.Normal;
            Window.Activate();
        }

        public async Task<bool> AskForConfirmationAsync(string title, string message)
        {
            if (NoUI)
            {
                Trace.WriteLine($"IShowDialog.AskForConfirmationAsync {title} & {message}");
                // In mock mode confirmation is always granted.
                return true;
            }
            PrepareWindow();

            // No is focused by default and animations are off on both show and hide.
            var messageDialogResult = await DialogManager.ShowMessageAsync(Window, title, message, MessageDialogStyle.AffirmativeAndNegative,
                new MetroDialogSettings() { AffirmativeButtonText = "Yes", NegativeButtonText = "No", AnimateHide = false, AnimateShow = false, DefaultButtonFocus = MessageDialogResult.Negative });

            // Only the Yes button gives true; No or any other result gives false.
            return messageDialogResult == MessageDialogResult.Affirmative;
        }

        public async Task ShowInformationAsync(string title, string message)
        {
            if (NoUI)
            {
                Trace.WriteLine($"IShowDialog.ShowInformationAsync {title} & {message}");
                return;
            }
            PrepareWindow();

            await DialogManager.ShowMessageAsync(Window, title, message, MessageDialogStyle.Affirmative,
                new MetroDialogSettings() { AnimateHide = false, AnimateShow = false, DefaultButtonFocus = MessageDialogResult.Affirmative });
        }

        public async Task ShowErrorAsync(string message)
        {
            if (NoUI)
            {
                Trace.WriteLine($"IShowDialog.ShowErrorAsync {message}");
                return;
            }
            PrepareWindow();

            // Errors use a fixed title and a single confirm button.
            await DialogManager.ShowMessageAsync(Window, "Error..", message, MessageDialogStyle.Affirmative,
                new MetroDialogSettings() { AnimateHide = false, AnimateShow = false, DefaultButtonFocus = MessageDialogResult.Affirmative });
        }

        public async Task<string> GetUserInputAsync(string title, string message, string defaultText)
        {
            if (NoUI)
            {
                Trace.WriteLine($"IShowDialog.GetUserInputAsync {title} & {message}");
                // Mock mode answers with the default text, or RandomName when it is null, empty or
                // whitespace.
                return string.IsNullOrWhiteSpace(defaultText) ? "RandomName" : defaultText;
            }
            PrepareWindow();

            // The dialog opens prefilled with defaultText, and the method returns whatever
            // ShowInputAsync returns.
            return await DialogManager.ShowInputAsync(Window, title, message,
                new MetroDialogSettings() { AffirmativeButtonText = "OK", DefaultText = defaultText, NegativeButtonText = "Cancel", AnimateHide = false, AnimateShow = false });
        }
    }
}
