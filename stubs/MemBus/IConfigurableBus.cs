// Stand-in for the MemBus library's MemBus.IConfigurableBus (MemBus is not served).
using System;
using System.Collections.Generic;

namespace MemBus
{
    public interface IConfigurableBus
    {
        /// <summary>
        /// How a published message reaches the subscriptions that handle it.
        /// </summary>
        void ConfigurePublishing(Action<object, IEnumerable<ISubscription>> deliver);
    }
}
