// Part of the MemBus stand-in (MemBus is not served): a subscriber's Handle method as a
// subscription to its parameter's type.
using System;
using System.Reflection;

namespace MemBus
{
    internal class MethodSubscription : ISubscription
    {
        private readonly object subscriber;
        private readonly MethodInfo method;

        public MethodSubscription(object subscriber, MethodInfo method)
        {
            this.subscriber = subscriber;
            this.method = method;
        }

        public void Handle(object message)
        {
            method.Invoke(subscriber, new[] { message });
        }

        public bool Handles(Type messageType)
        {
            return method.GetParameters()[0].ParameterType.IsAssignableFrom(messageType);
        }
    }
}
