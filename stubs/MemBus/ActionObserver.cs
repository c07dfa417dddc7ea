// Part of the MemBus stand-in (MemBus is not served): an observer that hands each value on until
// the stream ends.
using System;

namespace MemBus
{
    internal class ActionObserver<M> : IObserver<M>
    {
        private readonly Action<M> onNext;
        private volatile bool ended;

        public ActionObserver(Action<M> onNext)
        {
            this.onNext = onNext;
        }

        public void OnNext(M value)
        {
            if (!ended)
            {
                onNext(value);
            }
        }

        public void OnError(Exception error)
        {
            ended = true;
        }

        public void OnCompleted()
        {
            ended = true;
        }
    }
}
