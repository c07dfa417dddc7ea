// Stand-in for the MemBus library's MemBus.Configurators.Conservative (MemBus is not served).
namespace MemBus.Configurators
{
    /// <summary>
    /// Each message goes to its subscriptions one after the other, on the publishing thread.
    /// </summary>
    public class Conservative : ISetup<IConfigurableBus>
    {
        public void Accept(IConfigurableBus setup)
        {
            setup.ConfigurePublishing((message, subscriptions) =>
            {
                foreach (var subscription in subscriptions)
                {
                    subscription.Handle(message);
                }
            });
        }
    }
}
