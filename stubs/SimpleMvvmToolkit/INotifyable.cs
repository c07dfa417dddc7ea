// Stands in for SimpleMvvmToolkit's INotifyable (not served): a receiver registered on the MessageBus
// for a token.
namespace SimpleMvvmToolkit
{
    public interface INotifyable
    {
        void Notify(string token, object sender, NotificationEventArgs e);
    }
}
