// Stands in for Dragablz's TabablzControl and DragablzItem (not served): a plain TabControl whose tabs
// can be closed, by CloseItemCommand or by the "Close" entry of a tab's context menu when
// ShowDefaultCloseButton is set. Before a tab goes, ClosingItemCallback is called and may cancel;
// then the item is taken out of ItemsSource (or Items). Tabs are not dragged between windows.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Dragablz
{
    public class DragablzItem : TabItem
    {
    }

    public class TabablzControl : TabControl
    {
        public static readonly RoutedCommand CloseItemCommand = new RoutedUICommand("Close", nameof(CloseItemCommand), typeof(TabablzControl));

        public static readonly DependencyProperty ClosingItemCallbackProperty =
            DependencyProperty.Register(nameof(ClosingItemCallback), typeof(ItemActionCallback), typeof(TabablzControl), new PropertyMetadata(null));

        public static readonly DependencyProperty ShowDefaultCloseButtonProperty =
            DependencyProperty.Register(nameof(ShowDefaultCloseButton), typeof(bool), typeof(TabablzControl), new PropertyMetadata(false));

        public TabablzControl()
        {
            CommandBindings.Add(new CommandBinding(CloseItemCommand, OnCloseItem, (s, e) => e.CanExecute = FindContainer(e.Parameter, e.OriginalSource) != null));
        }

        public ItemActionCallback ClosingItemCallback
        {
            get { return (ItemActionCallback)GetValue(ClosingItemCallbackProperty); }
            set { SetValue(ClosingItemCallbackProperty, value); }
        }

        public bool ShowDefaultCloseButton
        {
            get { return (bool)GetValue(ShowDefaultCloseButtonProperty); }
            set { SetValue(ShowDefaultCloseButtonProperty, value); }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new DragablzItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is DragablzItem;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (ShowDefaultCloseButton && element is DragablzItem container && container.ContextMenu == null)
            {
                var close = new MenuItem { Header = "Close", Command = CloseItemCommand, CommandParameter = container, CommandTarget = this };
                container.ContextMenu = new ContextMenu { Items = { close } };
            }
        }

        private void OnCloseItem(object sender, ExecutedRoutedEventArgs e)
        {
            var container = FindContainer(e.Parameter, e.OriginalSource);
            if (container == null)
                return;
            var args = new ItemActionCallbackArgs<TabablzControl>(Window.GetWindow(this), this, container);
            ClosingItemCallback?.Invoke(args);
            if (args.IsCancelled)
                return;
            var item = ItemContainerGenerator.ItemFromContainer(container);
            if (item == DependencyProperty.UnsetValue)
                item = container;
            if (ItemsSource is IList list && !list.IsReadOnly && !list.IsFixedSize)
                list.Remove(item);
            else if (ItemsSource == null)
                Items.Remove(item);
            e.Handled = true;
        }

        /// <summary>
        /// The tab named by the command parameter (its container or its item), or the tab the command
        /// came from.
        /// </summary>
        private DragablzItem FindContainer(object parameter, object source)
        {
            if (parameter is DragablzItem item)
                return item;
            if (parameter != null && ItemContainerGenerator.ContainerFromItem(parameter) is DragablzItem fromItem)
                return fromItem;
            var element = source as DependencyObject;
            while (element != null && !(element is DragablzItem))
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            return element as DragablzItem;
        }
    }
}
