/*
 * Keeps one view per active view-model id, building missing views through the supplied factory and
 * emptying the whole cache once it reaches its size limit.
 */
using System;
using System.Collections.Generic;

namespace Garlic
{
    public class ViewCacher<T> where T : class
    {
        Dictionary<string, T> CacheDict = new Dictionary<string, T>();

        private readonly Func<T> CreateNewView;
        private readonly Func<string> GetActiveViewModelId;
        public int MaxItemsToKeepBeforeCleanup { get; set; } = 10;

        public ViewCacher(Func<T> createNewView, Func<string> getActiveViewModelId)
        {
            CreateNewView = createNewView;
            GetActiveViewModelId = getActiveViewModelId;
        }

        public T GetNewView()
        {
            var vmId = GetActiveViewModelId.Invoke();
            // With no active id, no view is returned and the factory is never called.
            if (vmId == null)
            {
                return null;
            }

            if (CacheDict.TryGetValue(vmId, out var outValue))
            {
                return outValue;
            }

            var newValue = CreateNewView.Invoke();
            // The whole cache is cleared, not a single entry; with the default 10, the eleventh
            // distinct id empties it and becomes its only entry.
            if (CacheDict.Count >= MaxItemsToKeepBeforeCleanup)
            {
                CacheDict.Clear();
            }

            CacheDict.Add(vmId, newValue);
            return newValue;
        }
    }
}
