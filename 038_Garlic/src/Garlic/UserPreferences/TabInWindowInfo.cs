using System;
using System.Collections.Generic;

namespace Garlic.UserPreferences
{
    public abstract class TabInWindowInfo : ISingleTabOrWindowInfo
    {
        public int WindowIndex { get; set; }

        public restoreWindowState.WINDOWPLACEMENT WindowSize { get; set; }

        public string Type { get { return this.GetType().Name; } }

        public abstract List<string> DevicesSerialNumbers { get; }

        protected abstract TabContent CreateTabContent();

        /// <summary>
        /// Runs synchronously on the UI thread through Invoke, so the tab exists when Create
        /// returns. Reuses the main window saved under WindowIndex and opens a new one, under that
        /// index, only if none exists.
        /// </summary>
        public void Create()
        {
            var dis = System.Windows.Application.Current.Dispatcher;

            dis.Invoke(() =>
            {
                var window = LastOpenDevices.GetMainWindowIfExists(WindowIndex);
                if (window == null)
                {
                    window = new MainWindow() { Index = WindowIndex };
                    window.Show();
                    window.Activate();
                }

                var c = CreateTabContent();
                // Placement is applied on every restored tab, so the last tab restored into a
                // window sets that window's placement.
                restoreWindowState.restoreWindowPlacement.SetPlacement(window, WindowSize);
                window.TabContents.Add(c);
                window.mainTabControl.SelectedItem = c;
                window.mainTabControl.SelectedIndex++;
            });
        }
    }
}
