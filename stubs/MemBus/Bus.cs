// Stand-in for the MemBus library's MemBus.Bus (MemBus is not served): keeps the subscriptions
// in memory and hands each published message to those that handle its type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MemBus.Subscribing;

namespace MemBus
{
    internal class Bus : IBus, IConfigurableBus
    {
        private readonly List<ISubscription> subscriptions = new List<ISubscription>();
        private Action<object, IEnumerable<ISubscription>> deliver;

        public void ConfigurePublishing(Action<object, IEnumerable<ISubscription>> deliver)
        {
            this.deliver = deliver;
        }

        public void Publish(object message)
        {
            List<ISubscription> receivers;
            lock (subscriptions)
            {
                receivers = subscriptions.Where(s => s.Handles(message.GetType())).ToList();
            }
            deliver(message, receivers);
        }

        public Task PublishAsync(object message)
        {
            return Task.Run(() => Publish(message));
        }

        public IDisposable Publish<M>(IObservable<M> observable)
        {
            return observable.Subscribe(new ActionObserver<M>(m => Publish(m)));
        }

        public IDisposable Subscribe<M>(Action<M> subscription)
        {
            return Add(new ActionSubscription<M>(subscription));
        }

        public IDisposable Subscribe<M>(Action<M> subscription, ISubscriptionShaper customization)
        {
            return Add(customization.EnhanceSubscription(new ActionSubscription<M>(subscription)));
        }

        public IDisposable Subscribe(object subscriber)
        {
            var handlers = subscriber.GetType()
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name == "Handle" && m.ReturnType == typeof(void) && m.GetParameters().Length == 1)
                .Select(m => Add(new MethodSubscription(subscriber, m)))
                .ToList();
            return new Disposer(() => handlers.ForEach(h => h.Dispose()));
        }

        public IObservable<M> Observe<M>()
        {
            return new BusObservable<M>(this);
        }

        public void Dispose()
        {
            lock (subscriptions)
            {
                subscriptions.Clear();
            }
        }

        private IDisposable Add(ISubscription subscription)
        {
            lock (subscriptions)
            {
                subscriptions.Add(subscription);
            }
            return new Disposer(() =>
            {
                lock (subscriptions)
                {
                    subscriptions.Remove(subscription);
                }
            });
        }
    }
}
