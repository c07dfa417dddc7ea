// Stands in for System.Windows.Interactivity's Behavior and Behavior<T> (not served): an object attached
// to one element, which it gets as AssociatedObject; OnAttached runs once it is attached and
// OnDetaching before it lets go.
using System;

namespace System.Windows.Interactivity
{
    public abstract class Behavior : DependencyObject
    {
        private readonly Type _associatedType;

        internal Behavior(Type associatedType)
        {
            _associatedType = associatedType;
        }

        protected DependencyObject AssociatedObjectCore { get; private set; }

        /// <summary>
        /// Attaches to the element; a behaviour belongs to one element at a time, of its associated type.
        /// </summary>
        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == AssociatedObjectCore)
                return;
            if (AssociatedObjectCore != null)
                throw new InvalidOperationException("The behavior is already attached to another element.");
            if (dependencyObject != null && !_associatedType.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException($"{GetType().Name} can only be attached to a {_associatedType.Name}.");
            AssociatedObjectCore = dependencyObject;
            if (dependencyObject != null)
                OnAttached();
        }

        public void Detach()
        {
            if (AssociatedObjectCore == null)
                return;
            OnDetaching();
            AssociatedObjectCore = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected Behavior() : base(typeof(T))
        {
        }

        protected T AssociatedObject => (T)AssociatedObjectCore;
    }
}
