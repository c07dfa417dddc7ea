/*
 * A base class that pairs a tab's content control with its header control and leaves two things to
 * subclasses: the info used to persist the tab and the release of its resources. Dispose is
 * guarded so that ActualDispose runs at most once.
 */
using System;
using System.Windows.Controls;
using Garlic.UserPreferences;

namespace Garlic
{
    public abstract class TabContent : IDisposable
    {
        private bool disposedValue = false;

        public UserControl Content { get; private set; }
        public UserControl Header { get; private set; }

        public abstract ISingleTabOrWindowInfo GetPersistInfo();
        protected abstract void ActualDispose();

        protected TabContent(UserControl content, UserControl header)
        {
            Content = content;
            Header = header;
        }
        private void Dispose(bool disposing)
        {
            // After the first call, disposedValue stays true, so any later Dispose calls do
            // nothing.
            if (!disposedValue)
            {
                // Dispose(bool) is private and is only called with true here, so this branch
                // always runs on the first call.
                if (disposing)
                {
                    ActualDispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
    }
}
