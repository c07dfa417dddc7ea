// Stands in for MahApps.Metro's dialog settings and results (not served): the button texts, default
// text and focus of a dialog, the login dialog's answer, and which button closed a message dialog.
// The plain dialogs are not animated, so AnimateShow and AnimateHide change nothing.
namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        Affirmative,
        AffirmativeAndNegative,
    }

    public enum MessageDialogResult
    {
        /// <summary>
        /// The dialog was closed without one of its buttons.
        /// </summary>
        Canceled = -1,
        Negative = 0,
        Affirmative = 1,
    }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; } = "OK";
        public string NegativeButtonText { get; set; } = "Cancel";
        public string DefaultText { get; set; } = "";
        public MessageDialogResult DefaultButtonFocus { get; set; } = MessageDialogResult.Affirmative;
        public bool AnimateShow { get; set; } = true;
        public bool AnimateHide { get; set; } = true;

        /// <summary>
        /// NaN keeps the dialog's own size.
        /// </summary>
        public double DialogTitleFontSize { get; set; } = double.NaN;

        public double DialogMessageFontSize { get; set; } = double.NaN;
    }

    public class LoginDialogSettings : MetroDialogSettings
    {
        public LoginDialogSettings()
        {
            AffirmativeButtonText = "Login";
        }

        public string InitialUsername { get; set; }
    }

    public class LoginDialogData
    {
        public string Username { get; internal set; }
        public string Password { get; internal set; }
    }
}
