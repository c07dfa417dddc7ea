// Stand-in for the MemBus library's setup contract (MemBus is not served).
namespace MemBus
{
    public interface ISetup<in T>
    {
        void Accept(T setup);
    }
}
