/*
 * Typed subscription contract: it registers an Action<T> and returns an IDisposable.
 */
using System;

namespace MemBus
{
    public interface ITypedSubscriber<T>
    {
        IDisposable SubscribeTyped(Action<T> subscription);
    }

}
