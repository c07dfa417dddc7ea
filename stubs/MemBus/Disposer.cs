// Part of the MemBus stand-in (MemBus is not served): runs an action once when disposed.
using System;
using System.Threading;

namespace MemBus
{
    internal class Disposer : IDisposable
    {
        private Action action;

        public Disposer(Action action)
        {
            this.action = action;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref action, null)?.Invoke();
        }
    }
}
