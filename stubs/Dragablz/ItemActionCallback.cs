// Stands in for Dragablz's ItemActionCallback and ItemActionCallbackArgs<TOwner> (not served): the
// callback a TabablzControl calls before it closes a tab, which may cancel the closing.
using System;
using System.Windows;

namespace Dragablz
{
    public delegate void ItemActionCallback(ItemActionCallbackArgs<TabablzControl> args);

    public class ItemActionCallbackArgs<TOwner> where TOwner : FrameworkElement
    {
        public ItemActionCallbackArgs(Window window, TOwner owner, DragablzItem dragablzItem)
        {
            Window = window;
            Owner = owner ?? throw new ArgumentNullException(nameof(owner));
            DragablzItem = dragablzItem ?? throw new ArgumentNullException(nameof(dragablzItem));
        }

        public Window Window { get; }

        public TOwner Owner { get; }

        /// <summary>
        /// The tab's container; its DataContext is the tab's item.
        /// </summary>
        public DragablzItem DragablzItem { get; }

        public bool IsCancelled { get; private set; }

        public void Cancel()
        {
            IsCancelled = true;
        }
    }
}
