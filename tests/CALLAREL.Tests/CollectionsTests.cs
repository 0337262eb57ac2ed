/*
 * Checks that ConcurrentOrderedList orders its items by the key selector it is given, not by the
 * order they were added.
 */
using System;
using System.Linq;
using CALLAREL.Common.Collections.Concurrent;
using Xunit;

namespace CALLAREL.Tests
{
    public class CollectionsTests
    {
        [Fact]
        public void OrderedListKeepsItemsSortedByKeyWhateverTheArrivalOrder()
        {
            var list = new ConcurrentOrderedList<Tuple<DateTime, string>, DateTime>(t => t.Item1);
            var t0 = new DateTime(2024, 1, 1, 0, 0, 0);
            // Items are added at seconds 3, 1, 2 and 0, so index 0 must hold the item at second 0
            // and index 3 the one at second 3.
            list.AddAll(new[] { 3, 1, 2, 0 }.Select(i => Tuple.Create(t0.AddSeconds(i), "line" + i)));

            Assert.Equal(4, list.Count);
            Assert.Equal(new[] { "line0", "line1", "line2", "line3" }, Enumerable.Range(0, 4).Select(i => list[i].Item2));
        }
    }
}
