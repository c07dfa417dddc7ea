/*
 * Typed publish contract that also exposes a matching typed subscriber.
 */
namespace MemBus
{
    public interface ITypedBus<T>
    {
        void PublishTyped(T item);

        ITypedSubscriber<T> AsSubscriber { get; }
    }

}
