using System;
using System.Collections.Generic;

namespace RENVARIA.Common.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The first item of each key, in the source's order.
        /// </summary>
        public static IEnumerable<T> Distinct<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            var seen = new HashSet<TKey>();
            foreach (var item in source)
                if (seen.Add(keySelector(item)))
                    yield return item;
        }
    }
}
