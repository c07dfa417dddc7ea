using PostSharp.Patterns.Contracts;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MahApps.Metro.Controls;

using System.Threading.Tasks;

using MahApps.Metro.Controls.Dialogs;
using System.Diagnostics.Contracts;
using PostSharp.Patterns.Threading;
using Cyotek.Collections.Generic;

#pragma warning disable CS1591
namespace Garlic
{
    public class ShowDialogForActiveWindow : IShowDialogExtended
    {
        /// <summary>
        /// Initialize the ShowDialogForActiveWindow class
        /// </summary>
        public ShowDialogForActiveWindow(Func<IShowDialog> whoShowsDialogResolver)
        {
            if (whoShowsDialogResolver == null)
            {
                throw new ArgumentNullException("whoShowsDialogResolver",
                                                "whoShowsDialogResolver is null.");
            }

            this.WhoShowsDialogResolver = whoShowsDialogResolver;
        }

        private Func<IShowDialog> WhoShowsDialogResolver { get; }

        /// <summary>
        /// Display a message with either the title or the message.
        /// 
        /// message is optional: if left blank then only the title message will be shown.
        /// </summary>
        /// <param name="title">Title bar string. If message is not empty then displayed in a larger font.</param>
        /// <param name="message">Description string. displayed smaller under the title message.</param>
        public Task<bool> AskForConfirmationAsync(string title, string message = "")
        {
            // The resolver runs on every call, so each dialog goes to whichever window shows
            // dialogs at that moment.
            return WhoShowsDialogResolver().AskForConfirmationAsync(title, message);
        }

        public Task<string> GetUserInputAsync(string title, string message = "", string defaultText = "")
        {
            return WhoShowsDialogResolver().GetUserInputAsync(title, message, defaultText);
        }

        /// <summary>
        /// Display error message in a metro dialog.
        /// 
        /// ex: "Can't connect!"
        /// </summary>
        /// <param name="message">Error description.</param>
        public Task ShowErrorAsync(string message)
        {
            return WhoShowsDialogResolver().ShowErrorAsync(message);
        }

        /// <summary>
        /// Display an information message in a metro dialog.
        /// 
        /// ex: "Task was successful."
        /// </summary>
        /// <param name="title">Title bar string. If message is not empty then displayed in a larger font.</param>
        /// <param name="message">Description string. displayed smaller under the title message.</param>
        public Task ShowInformationAsync(string title, string message = "")
        {
            return WhoShowsDialogResolver().ShowInformationAsync(title, message);
        }

        /// <summary>
        /// Remembers the last 1000 error keys; the buffer overwrites its oldest entry when full, so
        /// a key pushed out of it can show its error again.
        /// </summary>
        private static CircularBuffer<string> ShowOnlyOnceMemory = new CircularBuffer<string>(1000, true);
        /// <summary>
        /// Static, so the token is shared by all instances: a new error from any instance dismisses
        /// the window opened by any other.
        /// </summary>
        private static System.Threading.CancellationTokenSource cancel;
        private readonly object _WindowsToCloseLock = new object();
        private readonly List<MetroWindow> DismissOnNextWindowsToClose = new List<MetroWindow>();

        public void ShowErrorOnlyOnceDismissOnNext(string message, string Guid)
        {
            // A key already in memory means this error has been shown, so nothing is shown; the
            // key is recorded before display, so a failed display still counts as shown.
            if (ShowOnlyOnceMemory.Contains(Guid))
                return;
            ShowOnlyOnceMemory.Put(Guid);

            // Windows must be created on the UI thread; Invoke blocks the caller until the window
            // is shown.
            Application.Current.Dispatcher.Invoke(() =>
            {
                lock (_WindowsToCloseLock)

                {

                    // Cancelling the previous token is what tells the earlier error view to close,
                    // so only the newest error window stays open. On the first call there is no
                    // source yet.
                    cancel?.Cancel();
                    cancel = new CancellationTokenSource();
                    ShowErrorOnlyOnceWindow("Error: ", message, cancel.Token);

                }
            });
        }


        /// <summary>
        /// The view is built with the literal "Error: " title, so the title argument has no effect
        /// on the window.
        /// </summary>
        private void ShowErrorOnlyOnceWindow(string title, string message, CancellationToken cancel)
        {
            // Close, minimize and maximize buttons are removed, so the view must close the window
            // itself, presumably when the token is cancelled.
            var window = new SimpleMetroWindow(new ErrorDisplayView("Error: ", message, cancel))
            {
                ShowCloseButton = false,
                ShowMinButton = false,
                ShowMaxRestoreButton = false
            };
            window.Show();
            window.Activate();
        }
    }
}
