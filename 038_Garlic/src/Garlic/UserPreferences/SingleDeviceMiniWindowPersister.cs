/*
 * Saves and reopens one device's mini window. GetInfoForSaving reads the serial number, placement
 * and stay-on-top flag from an open MiniViewWindow, and Create later rebuilds the window from
 * those values. DevicesSerialNumbers is kept out of the saved JSON and holds just the one serial
 * number.
 */
using System;
using System.Collections.Generic;

namespace Garlic.UserPreferences
{
    public class SingleDeviceMiniWindowPersister : ISingleTabOrWindowInfo
    {
        public string SerialNumber { get; set; }
        public bool WindowStaysOnTop { get; set; }
        public restoreWindowState.WINDOWPLACEMENT WindowSize { get; set; }

        public string Type { get { return this.GetType().Name; } }

        [Newtonsoft.Json.JsonIgnore]
        public System.Collections.Generic.List<string> DevicesSerialNumbers
        {
            get { return new System.Collections.Generic.List<string>() { SerialNumber }; }
        }

        public void Create()
        {
            // BeginInvoke queues the work on the UI thread and returns at once, so the window may
            // not exist yet when Create returns.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var window = TabManager.CreateSingleDeviceMiniWindow(SerialNumber);
                window.Show();
                window.Activate();
                window.Settings.WindowStaysOnTop = WindowStaysOnTop;
                // Placement is applied after Show, to the window that is already open.
                restoreWindowState.restoreWindowPlacement.SetPlacement(window, WindowSize);
            }));
        }

        public void GetInfoForSaving(object instance)
        {
            var windowAsMiniWindow = instance as MiniViewWindow;
            if (windowAsMiniWindow == null)
            {
                throw new ArgumentException("SingleDeviceMiniWindowPersister excepts MiniViewWindow in GetInfoForSaving call. Received: " + instance.GetType().Name);
            }

            SerialNumber = windowAsMiniWindow.ActualDataContext.ServicesProvider.SerialNumber;
            WindowSize = restoreWindowState.restoreWindowPlacement.GetPlacementStruct(windowAsMiniWindow);
            WindowStaysOnTop = windowAsMiniWindow.Settings.WindowStaysOnTop;
        }
    }
}
