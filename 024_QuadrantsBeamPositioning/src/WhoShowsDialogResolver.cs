/*
 * Chooses which open MetroWindow should host a dialog and wraps it as an IShowDialog, falling back
 * to Garlic.MainWindow.Default.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

internal class WhoShowsDialogResolver
{
    private Garlic.IShowDialog FindActiveWindowOfType<T>() where T : MahApps.Metro.Controls.MetroWindow
    {
        List<T> shownWindows = Application.Current.Windows.OfType<T>().Where(w => w.IsActive).ToList();
        List<T> anyWindows = Application.Current.Windows.OfType<T>().ToList();
        // With no active window, the first open one is used; exactly one active window is used
        // directly.
        if (shownWindows.Count == 0 && anyWindows.Count > 0)
        {
            //well that's good enough, pick at least anything existing
            return new WindowAsIShowDialog(anyWindows.First());
        }
        if (shownWindows.Count == 1)
        {
            return new WindowAsIShowDialog(shownWindows.First());
        }
        // Reached with no MetroWindow open at all, or with more than one active.
        return Garlic.MainWindow.Default;
    }
    public Garlic.IShowDialog ResolveDialogShower()
    {
        return this.FindActiveWindowOfType<MahApps.Metro.Controls.MetroWindow>();
    }
}
