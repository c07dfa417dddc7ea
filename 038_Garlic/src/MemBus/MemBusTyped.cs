/*
 * Wraps one MemBus bus, built with the Conservative setup, so callers publish and subscribe to
 * messages of type T through ITypedBus and ITypedSubscriber while keeping the full IBus surface.
 * Every member forwards to the inner bus, and the wrapper keeps no other state. Instances come
 * only from Create, and disposing the wrapper disposes the inner bus.
 */
using MemBus.Configurators;
using MemBus.Subscribing;
using System;
using System.Threading.Tasks;

namespace MemBus
{
    /// <summary>
    /// Typed wrapper around MemBus
    /// use: 
    ///     static ITypedBus{<T>} bus = MemBusTyped<T>.Create();
    ///      
    /// Publish and Subscribe to any message with a type of <T> 
    ///     bus.AsSubscriber.SubscribeTyped(action);
    ///     bus.PublishTyped(message)
    ///     
    ///  Dispose after use
    /// </summary>
    public class MemBusTyped<T>: ITypedBus<T>, ITypedSubscriber<T>, IBus
    {
        private IBus Instance { get; set; }

        public static ITypedBus<T> Create()
        {
            return new MemBusTyped<T>();
        }

        private MemBusTyped()
        {
            // Each wrapper constructs its own inner bus instead of sharing one.
            Instance = BusSetup.StartWith<Conservative>().Construct();
        }

        IDisposable ITypedSubscriber<T>.SubscribeTyped(Action<T> subscription)
        {
            // M is inferred as T, so this forwards through the generic Subscribe below.
            return this.Subscribe(subscription);
        }

        /// <summary>
        /// Returns this same object as its subscriber interface, because SubscribeTyped is
        /// implemented explicitly and is not reachable otherwise.
        /// </summary>
        public ITypedSubscriber<T> AsSubscriber => this;

        void ITypedBus<T>.PublishTyped(T item)
        {
            // The typed signature only limits what callers pass.
            Instance.Publish(item);
        }

        #region IBus
        public void Dispose()
        {
            Instance.Dispose();
        }

        public IObservable<M> Observe<M>()
        {
            return Instance.Observe<M>();
        }

        public void Publish(object message)
        {
            Instance.Publish(message);
        }

        public IDisposable Publish<M>(IObservable<M> observable)
        {
            return Instance.Publish(observable);
        }

        public Task PublishAsync(object message)
        {
            return Instance.PublishAsync(message);
        }

        public IDisposable Subscribe<M>(Action<M> subscription)
        {
            return Instance.Subscribe(subscription);
        }

        public IDisposable Subscribe(object subscriber)
        {
            return Instance.Subscribe(subscriber);
        }

        public IDisposable Subscribe<M>(Action<M> subscription, ISubscriptionShaper customization)
        {
            return Instance.Subscribe(subscription, customization);
        }
        #endregion
    }
}
