// Part of the MemBus stand-in (MemBus is not served): the messages of type M as an observable.
using System;

namespace MemBus
{
    internal class BusObservable<M> : IObservable<M>
    {
        private readonly ISubscriber bus;

        public BusObservable(ISubscriber bus)
        {
            this.bus = bus;
        }

        public IDisposable Subscribe(IObserver<M> observer)
        {
            return bus.Subscribe<M>(observer.OnNext);
        }
    }
}
