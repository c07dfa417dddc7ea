using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace Utils
{
    public static class FullyObservabaleCollectionExtension
    {
        /// <summary>
        /// Add range of items to the list.
        /// This call is dispatched so no need to invoke on caller.
        /// This only works on collection of type FullyObservableCollection or
        /// deriving from FullyObservableCollection.
        /// </summary>
        public static void AddRange<T>(this FullyObservableCollection<T> collection, IEnumerable<T> items) where T : INotifyPropertyChanged
        {
            // Invoke blocks the caller until every item is added on the interface thread; each
            // item goes through its own Add call.
            Application.Current.Dispatcher.Invoke(delegate
            {
                foreach (var item in items)
                {
                    collection.Add(item);
                }
            });
        }
    }
}
