// Stand-in for the MemBus library's MemBus.BusSetup (MemBus is not served).
using System.Collections.Generic;

namespace MemBus
{
    public class BusSetup
    {
        private readonly List<ISetup<IConfigurableBus>> setups = new List<ISetup<IConfigurableBus>>();

        public static BusSetup StartWith<T>() where T : ISetup<IConfigurableBus>, new()
        {
            var busSetup = new BusSetup();
            busSetup.setups.Add(new T());
            return busSetup;
        }

        public IBus Construct()
        {
            var bus = new Bus();
            foreach (var setup in setups)
            {
                setup.Accept(bus);
            }
            return bus;
        }
    }
}
