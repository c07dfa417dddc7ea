// Stands in for System.Windows.Interactivity's Interaction and BehaviorCollection (not served): the
// attached list of behaviours of an element (Interaction.Behaviors in XAML). A behaviour added to the
// list is attached to the element; one removed is detached.
using System.Collections.ObjectModel;

namespace System.Windows.Interactivity
{
    public static class Interaction
    {
        private static readonly DependencyProperty ShadowBehaviorsProperty =
            DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction), new PropertyMetadata(null));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));
            var behaviors = (BehaviorCollection)obj.GetValue(ShadowBehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection(obj);
                obj.SetValue(ShadowBehaviorsProperty, behaviors);
            }
            return behaviors;
        }
    }

    public sealed class BehaviorCollection : Collection<Behavior>
    {
        private readonly DependencyObject _owner;

        internal BehaviorCollection(DependencyObject owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Adding a behaviour that is already in the list inserts it a second time in this stub,
        /// because Attach returns at once for the same element; the library's collection throws
        /// InvalidOperationException for a duplicate item.
        /// </summary>
        protected override void InsertItem(int index, Behavior item)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));
            item.Attach(_owner);
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, Behavior item)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));
            this[index].Detach();
            item.Attach(_owner);
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Detach();
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var behavior in this)
                behavior.Detach();
            base.ClearItems();
        }
    }
}
