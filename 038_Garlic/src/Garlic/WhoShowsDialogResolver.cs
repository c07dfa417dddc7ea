using System.Linq;

namespace Garlic
{
    internal class WhoShowsDialogResolver
    {
        private IShowDialog FindActiveWindowOfType<T>() where T : System.Windows.Window, IShowDialog
        {
            // Scans every open window of the current WPF application and keeps only active ones of
            // type T; an empty result returns null so the caller can try the next window type.
            var matchingWindows = System.Windows.Application.Current.Windows.OfType<T>().Where(w => w.IsActive).ToList();
            if (matchingWindows.Count == 0)
                return null;

            // only certain windows ("dialogs") should be recognized as dialog showers.  Having 2 open at once is fine (since they can't overlap).
            if (matchingWindows.Count == 1)
                return matchingWindows.First();
            else
                return MainWindow.Default; // default to main window if something unexpectedly weird happens
        }


        public IShowDialog ResolveDialogShower()
        {
            IShowDialog ret = FindActiveWindowOfType<MainWindow>();
            if (ret == null)
            {
                // Checked only when no main window is active, so an active main window always wins
                // over a compact view.
                ret = FindActiveWindowOfType<MiniViewWindow>();
                if (ret == null)
                    ret = MainWindow.Default;
            }
            return ret;
        }

        public IShowDialog ResolveSimpleWindow()
        {
            IShowDialog ret = FindActiveWindowOfType<SimpleMetroWindow>();
            if (ret == null)
            {
                // With no active simple window, the full main-then-compact-then-default chain
                // applies, so this never returns null unless MainWindow.Default is null.
                return ret = ResolveDialogShower();
            }
            return ret;
        }

    }
}
