/*
 * Static factories for device tabs and mini windows. Each tab factory builds a locator or view
 * model, attaches it as DataContext to a new view and header, and wraps them in tab content that
 * is registered for DisposeAll. UIContext must be set before any device is created, or the locator
 * initializers throw. A serial number that HasSerialNumber accepts starts a connection. Otherwise
 * the device opens unconnected. Closing a tab through ClosingTabItemHandler disposes that tab, and
 * DisposeAll later disposes every registered tab again. The dispose guard in TabContent makes that
 * second call a no-op.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Garlic;

namespace Garlic
{
    public static class TabManager
    {
        /// <summary>
        /// Each call to this factory creates a tab with the default empty serial, which opens an
        /// unconnected device.
        /// </summary>
        public static Func<TabContentForSingleDevice> CreateSingleDeviceTabNoSerial => () => CreateSingleDeviceTab();

        public static TabContentForSingleDevice CreateSingleDeviceTab(string serialNumber = "")
        {
            var locator = InitializeFullControlDevice(serialNumber);

            var view = new SingleTopasView() { DataContext = locator };
            // The header binds to the ServicesProvider, while the view binds to the whole locator.
            var header = new TabHeaderControl() { DataContext = locator.ServicesProvider };
            var tabContent = new TabContentForSingleDevice(view, header, locator);
            // Registering the tab here lets DisposeAll release it when the application shuts down.
            StuffToDispose.Add(tabContent);
            return tabContent;
        }

        public static TabContentForMultipleDevices CreateMultipleDevicesTab()
        {
            // One view model serves as DataContext for both the view and the header of this tab.
            var multipleDevicesViewModel = new MultipleDevicesViewModel(new ShowDialogForActiveWindow(new WhoShowsDialogResolver().ResolveDialogShower));
            var view = new MultipleTopasView() { DataContext = multipleDevicesViewModel };
            var header = new TabHeaderControlForMultipleDevicesTab() { DataContext = multipleDevicesViewModel };
            var tabContent = new TabContentForMultipleDevices(view, header, multipleDevicesViewModel);
            StuffToDispose.Add(tabContent);
            return tabContent;
        }

        public static MiniViewWindow CreateSingleDeviceMiniWindow(string serialNumber = null)
        {
            // A null serial here gives an unconnected device, the same as an empty one.
            var locator = InitializeLeanControlDevice(serialNumber);
            return new MiniViewWindow(locator, new MiniViewWindowSettings());
        }

        private static Locator InitializeFullControlDevice(string serialNumber)
        {
            // Locators are built with UIContext, so creation fails early when it has not been
            // assigned.
            if (UIContext == null)
            {
                throw new ArgumentNullException($"{nameof(UIContext)} is not set.");
            }

            var hasSerial = HasSerialNumber(serialNumber);
            var topasLocator = new Locator(new ShowDialogForActiveWindow(new WhoShowsDialogResolver().ResolveDialogShower), UIContext);
            // An empty, null, whitespace or "Not selected" serial opens the device unconnected.
            if (hasSerial)
            {
                // The returned task is not awaited, so the locator comes back at once while the
                // connection proceeds.
                topasLocator.ServicesProvider.ConnectBySerialNumberAsync(serialNumber);
            }

            return topasLocator;
        }

        public static LeanLocator InitializeLeanControlDevice(string serialNumber = null)
        {
            if (UIContext == null)
            {
                throw new ArgumentNullException($"{nameof(UIContext)} is not set.");
            }

            var hasSerial = HasSerialNumber(serialNumber);
            var topasLocator = new LeanLocator(new ShowDialogForActiveWindow(new WhoShowsDialogResolver().ResolveDialogShower), UIContext);
            if (hasSerial)
            {
                topasLocator.ServicesProvider.ConnectBySerialNumberAsync(serialNumber);
            }

            return topasLocator;
        }

        /// <summary>
        /// A tab saved before a device was chosen keeps ServicesProvider's "Not selected".
        /// </summary>
        private static bool HasSerialNumber(string serialNumber)
        {
            // For example, "ABC123" returns true, while null, "" and "   " return false.
            return !string.IsNullOrWhiteSpace(serialNumber) && serialNumber != ServicesProvider.InvalidSerialNumber;
        }

        public static void DisposeAll()
        {
            // Items that are null are skipped. A tab already disposed on close only passes through
            // its guard here.
            StuffToDispose.ForEach(x => x?.Dispose());
            // Clearing the list drops the references, so a second DisposeAll has nothing to do.
            StuffToDispose.Clear();
        }

        public static SynchronizationContext UIContext { get; set; }

        /// <summary>
        /// This list holds every tab created by the two tab factories until DisposeAll runs.
        /// </summary>
        private static List<IDisposable> StuffToDispose { get; } = new List<IDisposable>();

        public static Dragablz.ItemActionCallback ClosingTabItemHandler => ClosingTabItemHandlerImpl;
        /// <summary>
        /// If the closing item's DataContext is not a TabContent, the cast gives null and nothing
        /// is disposed.
        /// </summary>
        private static void ClosingTabItemHandlerImpl(Dragablz.ItemActionCallbackArgs<Dragablz.TabablzControl> args)
        {
            (((System.Windows.FrameworkElement)args.DragablzItem).DataContext as TabContent)?.Dispose();
        }
    }
}
