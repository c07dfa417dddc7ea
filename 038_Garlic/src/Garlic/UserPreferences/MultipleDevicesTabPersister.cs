using System.Collections.Generic;

namespace Garlic.UserPreferences
{
    public class MultipleDevicesTabPersister : TabInWindowInfo
    {
        public List<string> SerialNumbers { get; set; }
        /// <summary>
        /// Not saved: it is the list above, and reading it back would add its serial numbers to
        /// that list a second time.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public override List<string> DevicesSerialNumbers { get { return SerialNumbers; } }

        protected override TabContent CreateTabContent()
        {
            var c = TabManager.CreateMultipleDevicesTab();
            // Each saved serial number becomes one lean-control locator, in list order. A null
            // list throws here.
            foreach (var sn in SerialNumbers)
            {
                c.MainViewModel.Locators.Add(TabManager.InitializeLeanControlDevice(sn));
            }

            return c;
        }
    }
}
