/*
 * Event arguments carrying one read-only error message string, fixed when the object is
 * constructed.
 */
using System;

namespace LightComposer.ErrorChecker
{
    public class ErrorAddedEventArgs : EventArgs
    {
        public string ErrorMessage { get; }
        public ErrorAddedEventArgs(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }
    }
}
