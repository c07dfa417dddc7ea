using System.Threading.Tasks;

namespace Garlic
{
    public class DummyIShowDialogExtended : IShowDialogExtended
    {
        Task<bool> IShowDialog.AskForConfirmationAsync(string title, string message)
        {
            return Task.Factory.StartNew(() => false);
        }

        Task<string> IShowDialog.GetUserInputAsync(string title, string message, string defaultText)
        {
            return Task.Factory.StartNew(() => defaultText);
        }

        Task IShowDialog.ShowErrorAsync(string message)
        {
            return Task.Factory.StartNew(() => System.Diagnostics.Trace.WriteLine("DummyIShowDialogExtended.ShowError: " + message));
        }

        /// <summary>
        /// Unlike the other members, this writes synchronously and returns nothing. The guid is
        /// only echoed into the trace text.
        /// </summary>
        void IShowDialogExtended.ShowErrorOnlyOnceDismissOnNext(string message, string guid)
        {
            System.Diagnostics.Trace.WriteLine("DummyIShowDialogExtended.ShowErrorOnlyOnceDismissOnNext: " + message + "     " + guid);
        }

        Task IShowDialog.ShowInformationAsync(string title, string message)
        {
            return Task.Factory.StartNew(() => System.Diagnostics.Trace.WriteLine("DummyIShowDialogExtended.ShowInformation: " + title + "     " + message));
        }
    }
}
