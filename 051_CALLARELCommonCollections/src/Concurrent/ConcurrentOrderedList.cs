using System;
using System.Linq.Expressions;
using CALLAREL.Common.Collections.Generic;

namespace CALLAREL.Common.Collections.Concurrent
{
    /// <summary>
    /// Class ConcurrentOrderedList.
    /// </summary>
    /// <seealso cref="OrderedList{T, TKey}" />
    public class ConcurrentOrderedList<T, TKey> : OrderedList<T, TKey> where TKey : IComparable<TKey>, IEquatable<TKey>
    {
        private readonly object _insertLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="ConcurrentOrderedList{T, TKey}"/> class.
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <param name="capacity">The capacity.</param>
        public ConcurrentOrderedList(Expression<Func<T, TKey>> expression, int capacity = 10)
            : base(expression, capacity)
        {
        }
        
        /// <inheritdoc cref="OrderedList{T,TKey}" />
        public override void Add(T value)
        {
            // Only Add is serialized. The indexer, Count, Clear and AddAll's enumeration take no
            // lock, although AddAll reaches this override once for each item.
            lock (_insertLock)
            {
                // The search and the insert must run under the same lock. If they did not, another
                // insert between them could leave the computed index stale.
                base.Add(value);
            }
        }
    }
}
