// Stand-in for the MemBus library's MemBus.ISubscription (MemBus is not served).
using System;

namespace MemBus
{
    public interface ISubscription
    {
        void Handle(object message);

        bool Handles(Type messageType);
    }
}
