// Stand-in for the MemBus library's MemBus.Subscribing.ISubscriptionShaper (MemBus is not served).
namespace MemBus.Subscribing
{
    /// <summary>
    /// Wraps a subscription with new behaviour, for example a filter.
    /// </summary>
    public interface ISubscriptionShaper
    {
        ISubscription EnhanceSubscription(ISubscription subscription);
    }
}
