using System.Threading.Tasks;

namespace Garlic
{
    /// <summary>
    /// Awaitable dialogs, so callers do not block while the user answers.
    /// </summary>
    public interface IShowDialog
    {
        /// <summary>
        /// The bool result is the user's answer to the confirmation.
        /// </summary>
        Task<bool> AskForConfirmationAsync(string title, string message = "");
        Task ShowInformationAsync(string title, string message = "");
        Task ShowErrorAsync(string message);
        /// <summary>
        /// Returns empty string if cancelled.
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="defaultText"></param>
        /// <returns></returns>
        Task<string> GetUserInputAsync(string title, string message = "", string defaultText = "");

    }
}
