/*
 * Tab content for a view that holds several devices. It persists the tab as the list of serial
 * numbers of its locators and disposes the shared MultipleDevicesViewModel when the tab is
 * disposed.
 */
using System.Linq;
using System.Windows.Controls;
using Garlic.UserPreferences;

namespace Garlic
{
    public class TabContentForMultipleDevices : TabContent
    {
        public MultipleDevicesViewModel MainViewModel { get; private set; }

        public TabContentForMultipleDevices(UserControl content, UserControl header, MultipleDevicesViewModel multipleDevicesViewModel) : base(content, header)
        {
            MainViewModel = multipleDevicesViewModel;
        }

        public override ISingleTabOrWindowInfo GetPersistInfo()
        {
            // This takes one serial number per locator, in the order of MainViewModel.Locators,
            // read through each locator's ServicesProvider. No locators give an empty list.
            return new MultipleDevicesTabPersister()
            {
                SerialNumbers = MainViewModel.Locators.Select(x=>x.ServicesProvider.SerialNumber).ToList()
            };
        }

        protected override void ActualDispose()
        {
            // Disposing the view model is the whole cleanup for this tab.
            MainViewModel.Dispose();
        }
    }
}
