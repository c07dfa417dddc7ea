// Stands in for SimpleMvvmToolkit's NotificationEventArgs (not served): the message that goes with a
// token sent through the MessageBus.
using System;

namespace SimpleMvvmToolkit
{
    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs()
        {
        }

        public NotificationEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; protected set; }
    }
}
