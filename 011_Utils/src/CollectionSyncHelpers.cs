using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Utils
{
    public static class CollectionSyncHelpers
    {
        /// <summary>
        /// Update 'target' collection to contain the same items as 'source' collection.
        /// This calls update target whenever an item already exists in both collections.
        /// This will not modify 'source' collection.
        /// </summary>
        public static bool UpdateCollection<T1, T2>(IList<T1> target, IEnumerable<T2> source,
            Func<T2, T1> sourceToTargetMapper,
            Func<T1, T2, bool> equalityChecker,
            Func<T1, bool> ignoreOnTrue,
            Action<T1, T2> updateExistingMatch)
        {
            if (source == null)
            {
                throw new ArgumentException("source is null or empty.", nameof(source));
            }

            if (target == null)
            {
                throw new ArgumentException("target is null or empty.", nameof(target));
            }

            if (equalityChecker == null)
            {
                throw new ArgumentNullException(nameof(equalityChecker), "equalityChecker is null.");
            }

            if (sourceToTargetMapper == null)
            {
                throw new ArgumentNullException(nameof(sourceToTargetMapper), "sourceToTargetMapper is null.");
            }

            if (ignoreOnTrue == null)
            {
                // With no filter, every target item without a source match is removed.
                ignoreOnTrue = x => false;
            }

            bool changeDetected = false;
            // First pass:
            //  1- Add items in source that doesn't exists in target into target.
            //  2- Update items that exists in both collections.
            foreach (T2 item in source)
            {
                // Only the first target item that matches is updated; a source item with no match
                // is mapped and added.
                T1 targetItem = target.FirstOrDefault(x => equalityChecker(x, item));

                // Source item doesn't exists in target, add it.
                if (targetItem == null)
                {
                    T1 itemToAdd = sourceToTargetMapper(item);
                    target.Add(itemToAdd);
                    changeDetected = true;
                }
                else
                {
                    // The update callback is optional; without it, matched items are left as they
                    // are.
                    updateExistingMatch?.Invoke(targetItem, item);
                }
            }

            // Second pass:
            // Remove items that are not in source.
            for (int k = 0; k < target.Count; k++)
            {
                T1 targetItem = target[k];

                // Items the filter accepts stay even when the source no longer has them.
                if (ignoreOnTrue(targetItem))
                {
                    continue;
                }

                // The source is enumerated again for each kept target item, so it must be
                // re-enumerable and the cost grows as target size times source size.
                if (!source.Where(x => equalityChecker(targetItem, x)).Any())
                {
                    target.Remove(targetItem);
                    changeDetected = true;
                    // Step back so the item that shifted into index k after the removal is checked
                    // too.
                    k--;
                }
            }

            return changeDetected;
        }

        public static bool UpdateCollectionDispatch<T1, T2>(this IList<T1> target, IEnumerable<T2> source,
            Func<T2, T1> sourceToTargetMapper,
            Func<T1, T2, bool> equalityChecker,
            Func<T1, bool> ignoreOnTrue = null,
            Action<T1, T2> updateExistingMatch = null)
        {
            // Invoke blocks the caller until the update has run on the interface thread and hands
            // back its result.
            return Application.Current.Dispatcher.Invoke(() =>
            {
                return UpdateCollection(target, source, sourceToTargetMapper, equalityChecker, ignoreOnTrue, updateExistingMatch);
            });
        }
    }
}
