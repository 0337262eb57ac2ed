using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace CALLAREL.Common.Collections.Generic
{
    /// <summary>
    /// Class OrderedList.
    /// </summary>
    /// <seealso cref="OrderedList{T, TKey}" />
    public class OrderedList<T, TKey> where TKey : IComparable<TKey>, IEquatable<TKey>
    {
        /// <summary>
        /// The list
        /// </summary>
        private readonly List<T> _list;
        /// <summary>
        /// The selector
        /// </summary>
        private readonly Func<T, TKey> _selector;

        public T this[int index]
        {
            get { return _list[index]; }
        }

        public int Count
        {
            get { return _list.Count; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OrderedList{T, TKey}"/> class.
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <param name="capacity">The capacity.</param>
        public OrderedList(Expression<Func<T, TKey>> expression, int capacity = 10)
        {
            _list = new List<T>(capacity);
            // The expression is compiled once here so that each comparison calls a delegate rather
            // than the expression tree.
            _selector = expression.Compile();
        }

        /// <summary>
        /// Finds the index.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>System.Int32.</returns>
        public int FindIndex(T value)
        {
            TKey id = _selector(value);


            // Perform a binary search to find the position where to insert the new value
            int start = 0, end = _list.Count;
            while (start < end)
            {
                // Halving the sum keeps mid below end, so the read is always in range; the sum
                // overflows only past about a billion items.
                int mid = (start + end) >> 1;

                // Equal keys move end left, so this finds the first slot whose key is not less
                // than the new one. Keys [1, 3, 3, 5] with a new key of 3 give index 1.
                if (_selector(_list[mid]).CompareTo(id) < 0)
                    start = mid + 1;
                else
                    end = mid;
            }

            // Ranges from 0 to Count inclusive. An empty list returns 0, and a key above all
            // others returns Count, which Insert accepts as an append.
            return start;
        }

        /// <summary>
        /// Adds the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        public virtual void Add(T value)
        {
            int insertIndex = FindIndex(value);
            // Inserting at the lower bound puts a new item before any items with the same key.
            // Items with equal keys therefore end up newest first.
            _list.Insert(insertIndex, value);
        }

        /// <summary>
        /// Adds all.
        /// </summary>
        /// <param name="values">The values.</param>
        public void AddAll(IEnumerable<T> values)
        {
            foreach (var value in values)
                Add(value);
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear() => _list.Clear();
    }
}
