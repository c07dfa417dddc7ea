/*
 * Extends ObservableCollection so that one event reports property changes of any item together
 * with that item's position. It keeps the rule that every item held is subscribed exactly once and
 * every item that leaves is unsubscribed. Each path that adds or removes items is overridden to do
 * this. The forwarding handler then looks up the sender's index at the moment of the change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Utils
{
    /// <summary>
    /// An ObservableCollection that also reports property changes of the items it holds through
    /// ItemPropertyChanged. Items are unsubscribed when they leave the collection.
    /// </summary>
    public class FullyObservableCollection<T> : ObservableCollection<T> where T : INotifyPropertyChanged
    {
        public event EventHandler<ItemPropertyChangedEventArgs> ItemPropertyChanged;

        public FullyObservableCollection()
        {
        }

        /// <summary>
        /// The base constructor copies the items without calling InsertItem, so they must be
        /// subscribed here or their changes would never be reported.
        /// </summary>
        public FullyObservableCollection(IEnumerable<T> items) : base(items)
        {
            foreach (var item in Items)
            {
                item.PropertyChanged += Item_PropertyChanged;
            }
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            item.PropertyChanged += Item_PropertyChanged;
        }

        protected override void SetItem(int index, T item)
        {
            // The outgoing item is unsubscribed before it is replaced, because afterwards
            // this[index] returns the new item.
            this[index].PropertyChanged -= Item_PropertyChanged;
            base.SetItem(index, item);
            item.PropertyChanged += Item_PropertyChanged;
        }

        protected override void RemoveItem(int index)
        {
            this[index].PropertyChanged -= Item_PropertyChanged;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            // The base ClearItems raises a single Reset without removing items one by one, so
            // every item is unsubscribed here first.
            foreach (var item in Items)
            {
                item.PropertyChanged -= Item_PropertyChanged;
            }
            base.ClearItems();
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // IndexOf returns the first match, so an item held twice always reports its lower
            // index. For example, with the same item at positions 1 and 4, a change reports
            // CollectionIndex 1.
            ItemPropertyChanged?.Invoke(this, new ItemPropertyChangedEventArgs(IndexOf((T)sender), e.PropertyName));
        }
    }

    public class ItemPropertyChangedEventArgs : PropertyChangedEventArgs
    {
        /// <summary>
        /// Index of the changed item in the collection that raised the event.
        /// </summary>
        public int CollectionIndex { get; }

        public ItemPropertyChangedEventArgs(int collectionIndex, string propertyName) : base(propertyName)
        {
            CollectionIndex = collectionIndex;
        }
    }
}
