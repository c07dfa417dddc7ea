// Stand-in for the MemBus library's MemBus.ISubscriber (MemBus is not served).
using System;
using MemBus.Subscribing;

namespace MemBus
{
    public interface ISubscriber
    {
        /// <summary>
        /// Disposing the returned object ends the subscription.
        /// </summary>
        IDisposable Subscribe<M>(Action<M> subscription);

        IDisposable Subscribe<M>(Action<M> subscription, ISubscriptionShaper customization);

        /// <summary>
        /// Subscribes the subscriber's public void Handle methods that take one parameter.
        /// </summary>
        IDisposable Subscribe(object subscriber);

        IObservable<M> Observe<M>();
    }
}
