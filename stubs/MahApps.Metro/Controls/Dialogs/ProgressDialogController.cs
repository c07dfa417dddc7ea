// Stands in for MahApps.Metro's ProgressDialogController (not served): drives an open progress dialog
// from any thread: its message, its progress (0 to 1) and its closing, and tells whether the user
// asked to cancel.
using System.Threading.Tasks;
using System.Windows.Controls;

namespace MahApps.Metro.Controls.Dialogs
{
    public class ProgressDialogController
    {
        private readonly PlainDialogWindow _dialog;
        private readonly ProgressBar _progressBar;
        private volatile bool _isCanceled;

        internal ProgressDialogController(PlainDialogWindow dialog, ProgressBar progressBar)
        {
            _dialog = dialog;
            _progressBar = progressBar;
        }

        /// <summary>
        /// Stays true once the user has cancelled.
        /// </summary>
        public bool IsCanceled => _isCanceled;

        public bool IsOpen => _dialog.Dispatcher.Invoke(() => !_dialog.IsClosed);

        internal void MarkCanceled()
        {
            _isCanceled = true;
        }

        public void SetMessage(string message)
        {
            _dialog.Dispatcher.Invoke(() => _dialog.MessageBlock.Text = message ?? "");
        }

        public void SetProgress(double value)
        {
            _dialog.Dispatcher.Invoke(() =>
            {
                _progressBar.IsIndeterminate = false;
                _progressBar.Value = value;
            });
        }

        public void SetIndeterminate()
        {
            _dialog.Dispatcher.Invoke(() => _progressBar.IsIndeterminate = true);
        }

        /// <summary>
        /// Completes once the dialog has closed; closing a closed dialog does nothing.
        /// </summary>
        public Task CloseAsync()
        {
            return _dialog.Dispatcher.InvokeAsync(() => _dialog.CloseWith(MessageDialogResult.Affirmative)).Task;
        }
    }
}
