// Stand-in for the MemBus library's MemBus.IPublisher (MemBus is not served).
using System;
using System.Threading.Tasks;

namespace MemBus
{
    public interface IPublisher
    {
        /// <summary>
        /// Every subscription whose message type the message is (its own type, a base type or an
        /// interface) receives it.
        /// </summary>
        void Publish(object message);

        Task PublishAsync(object message);

        /// <summary>
        /// Publishes each value of the observable until the returned object is disposed.
        /// </summary>
        IDisposable Publish<M>(IObservable<M> observable);
    }
}
