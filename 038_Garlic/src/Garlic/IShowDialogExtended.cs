namespace Garlic
{
    /// <summary>
    /// Adds a failure dialog that is shown once per guid until the user moves on to the next
    /// operation.
    /// </summary>
    public interface IShowDialogExtended : IShowDialog
    {
        /// <summary>
        /// Provider implementing this will suppress certain incoming messages in assigned queue.
        /// Typically this is used with "failure mesage" - that is a message that pops-up whenever a failure
        /// is identified on server. In that case it is a good idea to show it once. If failure happens afterwards,
        /// it will not popup, until user clicks on "dismiss failure" (this will clean the failure from list on server, OR
        /// failure is resolved.)
        /// 
        /// Right now user typically dismisses failure when next operation is performed.
        /// So new failure will be identified immidiatelly and clicking on next operation will pop-up dialog (right away). I could have disabled this
        /// functionality with different type of throtling => dismissing failure on next operation and popping it up under very minimal delay.
        /// 
        /// It does not make sense within current design, as user will be bothered whenever clicking on the same operation when error persist.
        /// 
        /// We need to suppress them in "failure queue" - once user successfully clicked on another operation.
        /// 
        /// </summary>
        /// <param name="message"></param>
        /// <param name="guid"></param>
        void ShowErrorOnlyOnceDismissOnNext(string message, string guid);
    }
}
