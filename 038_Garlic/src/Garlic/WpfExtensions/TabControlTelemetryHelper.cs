/*
 * Reports the name of a newly selected tab through a logging callback supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Garlic.WpfExtensions
{
    static class TabControlTelemetryHelper
    {
        public static void LogSelectedTabName(List<string> names, Action<string> log, object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                TabItem tb = e.AddedItems[0] as TabItem;
                if (tb != null)
                {
                    var index = (sender as TabControl).Items.IndexOf(tb);
                    if (index != -1)
                    {
                        // names is indexed by the tab's position in the control, so it must hold
                        // one entry per tab in tab order; only the first added item is logged.
                        log(names[index]);
                    }
                }
            }
        }
    }
}
