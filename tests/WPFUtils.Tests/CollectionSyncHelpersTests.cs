/*
 * Checks that CollectionSyncHelpers.UpdateCollection merges a source sequence into a target list
 * in place and reports that the list changed.
 */
using System.Collections.Generic;
using System.Linq;
using Utils;
using Xunit;

namespace WPFUtils.Tests
{
    public class CollectionSyncHelpersTests
    {
        class Item
        {
            public int Id;
            public string Name;
        }

        [Fact]
        public void UpdateCollection_AddsUpdatesAndRemovesButKeepsIgnored()
        {
            var target = new List<Item>
            {
                new Item { Id = 1, Name = "a" },
                new Item { Id = 2, Name = "b" },
                new Item { Id = 3, Name = "c" },
                new Item { Id = 4, Name = "d" }
            };
            var first = target[0];
            var source = new[] { (Id: 1, Name: "A"), (Id: 5, Name: "E") };

            // The lambdas create a new target, match a target to a source, mark targets kept even
            // when unmatched (Id 4), and copy source values into a matched target. So 2 and 3 go,
            // 1 is renamed and 5 is added.
            var changed = CollectionSyncHelpers.UpdateCollection(target, source,
                s => new Item { Id = s.Id, Name = s.Name },
                (t, s) => t.Id == s.Id,
                t => t.Id == 4,
                (t, s) => t.Name = s.Name);

            Assert.True(changed);
            Assert.Equal(new[] { "1A", "4d", "5E" }, target.Select(x => x.Id + x.Name));
            // Item 1 is updated in place, not replaced.
            Assert.Same(first, target[0]);
        }
    }
}
