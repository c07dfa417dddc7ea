// Stand-in for the MemBus library's MemBus.IBus (MemBus is not served): an in-memory
// publish/subscribe bus.
using System;

namespace MemBus
{
    public interface IBus : IPublisher, ISubscriber, IDisposable
    {
    }
}
