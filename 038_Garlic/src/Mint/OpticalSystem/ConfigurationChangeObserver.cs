/*
 * Keeps a change callback subscribed to every notifying object and collection reachable from a
 * root through stored members. Rewatch unsubscribes everything, then Watch walks from the root,
 * following collection items and the [DataMember] properties of [DataContract] types, and
 * subscribes the matching handler. When a collection changes, or a stored property of reference
 * type changes, the whole tree is walked again so new nodes are watched and removed ones released;
 * then the callback runs. Reflection results per type are cached in a static dictionary shared by
 * all instances.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// Watches a configuration and everything it stores (the [DataMember] properties of
    /// [DataContract] classes, collections and their items, down the whole tree) and reports
    /// each change of stored data. Changes of values that are not stored, such as selection, are
    /// not reported.
    /// </summary>
    internal sealed class ConfigurationChangeObserver
    {
        /// <summary>
        /// Static and concurrent, so every observer shares one reflection scan per type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> StoredPropertiesByType = new ConcurrentDictionary<Type, PropertyInfo[]>();

        private readonly object _root;
        private readonly Action _onChange;
        private readonly List<INotifyPropertyChanged> _watchedObjects = new List<INotifyPropertyChanged>();
        private readonly List<INotifyCollectionChanged> _watchedCollections = new List<INotifyCollectionChanged>();

        public ConfigurationChangeObserver(object root, Action onChange)
        {
            _root = root;
            _onChange = onChange;
            // The initial walk subscribes at once, so the callback can fire as soon as the
            // constructor returns.
            Rewatch();
        }

        private void Rewatch()
        {
            // Unsubscribing everything first keeps a node that stays in the tree from being
            // subscribed twice after the new walk.
            foreach (INotifyPropertyChanged watched in _watchedObjects)
            {
                watched.PropertyChanged -= HandlePropertyChanged;
            }
            foreach (INotifyCollectionChanged watched in _watchedCollections)
            {
                watched.CollectionChanged -= HandleCollectionChanged;
            }
            _watchedObjects.Clear();
            _watchedCollections.Clear();
            // Visited uses reference identity, so equal but distinct objects are both watched
            // while a cycle or shared node is walked only once.
            Watch(_root, new HashSet<object>(new ReferenceComparer()));
        }

        private void Watch(object node, HashSet<object> visited)
        {
            // Strings are enumerable as chars and value types cannot raise events, so both end the
            // walk here.
            if (node == null || node is string || node.GetType().IsValueType || !visited.Add(node))
            {
                return;
            }
            // A collection that also implements INotifyPropertyChanged is subscribed for
            // collection changes only, so its own property notifications are not handled.
            if (node is INotifyCollectionChanged collection)
            {
                collection.CollectionChanged += HandleCollectionChanged;
                _watchedCollections.Add(collection);
            }
            else if (node is INotifyPropertyChanged notifying)
            {
                notifying.PropertyChanged += HandlePropertyChanged;
                _watchedObjects.Add(notifying);
            }

            // Enumerables descend into their items only; their own properties are not walked.
            if (node is IEnumerable items)
            {
                foreach (object item in items)
                {
                    Watch(item, visited);
                }
                return;
            }
            // A type without [DataContract] has no stored properties, so its subtree ends here,
            // apart from its own PropertyChanged subscription above.
            foreach (PropertyInfo property in StoredProperties(node.GetType()))
            {
                Watch(property.GetValue(node), visited);
            }
        }

        private void HandlePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // For a contract type only [DataMember] properties count; a non-contract sender has no
            // stored list, so every change it raises is passed on.
            PropertyInfo[] stored = StoredProperties(sender.GetType());
            bool isContract = sender.GetType().GetCustomAttribute<DataContractAttribute>() != null;
            PropertyInfo changed = stored.FirstOrDefault(d => d.Name == e.PropertyName);
            // For example CurvePoint.IsSelected is not a DataMember, so selecting a point returns
            // here without a callback.
            if (isContract && changed == null)
            {
                return;
            }
            // A new object in a stored property brings its own tree to watch.
            if (changed != null && !changed.PropertyType.IsValueType && changed.PropertyType != typeof(string))
            {
                // Value-type and string properties cannot bring new nodes, so they skip the
                // rescan.
                Rewatch();
            }
            _onChange();
        }

        private void HandleCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any collection change rebuilds all subscriptions, whether items were added, removed,
            // moved or reset.
            Rewatch();
            _onChange();
        }

        private static PropertyInfo[] StoredProperties(Type type)
        {
            // Non-public properties are included since DataMember can mark them too; indexers are
            // left out because GetValue would need index arguments.
            return StoredPropertiesByType.GetOrAdd(type, t =>
                t.GetCustomAttribute<DataContractAttribute>() == null
                    ? new PropertyInfo[0]
                    : t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                       .Where(d => d.GetIndexParameters().Length == 0 && d.GetCustomAttribute<DataMemberAttribute>() != null)
                       .ToArray());
        }

        /// <summary>
        /// Identity comparison for the visited set, unaffected by any Equals or GetHashCode
        /// override.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);

            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}
