// Part of the MemBus stand-in (MemBus is not served): a subscription to messages of type M.
using System;

namespace MemBus
{
    internal class ActionSubscription<M> : ISubscription
    {
        private readonly Action<M> action;

        public ActionSubscription(Action<M> action)
        {
            this.action = action;
        }

        public void Handle(object message)
        {
            action((M)message);
        }

        public bool Handles(Type messageType)
        {
            return typeof(M).IsAssignableFrom(messageType);
        }
    }
}
