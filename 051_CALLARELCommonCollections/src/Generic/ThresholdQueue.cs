using System;
using System.Collections.Generic;

namespace CALLAREL.Common.Collections.Generic
{
    /// <summary>
    /// Defines a queue that triggers an event after a predefined number of items have been added to the queue.
    /// </summary>
    /// <typeparam name="T">The type of items in the queue.</typeparam>
    public class ThresholdQueue<T>
    {
        private readonly int _threshold;
        private readonly Queue<T> _queue;
        private readonly object _queueLock = new object();

        /// <summary>
        /// Delegate for the threshold reached event.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="args">The event arguments.</param>
        public delegate void ThresholdReachedEvent(object sender, ThresholdReachedEventArgs<T> args);

        /// <summary>
        /// Event that is triggered when the threshold is reached.
        /// </summary>
        public event ThresholdReachedEvent ThresholdReached;

        /// <summary>
        /// Gets a value indicating whether adding data is complete.
        /// </summary>
        public bool IsAddingCompleted { get; private set; } = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="ThresholdQueue{T}"/> class.
        /// </summary>
        /// <param name="threshold">The threshold after which the <see cref="ThresholdReached"/> event should be triggered.</param>
        public ThresholdQueue(int threshold = 100)
        {
            _threshold = threshold;
            // The threshold also sets the starting capacity, so a negative value fails here when
            // the queue is built.
            _queue = new Queue<T>(_threshold);
        }

        /// <summary>
        /// Gets the number of items in the queue.
        /// </summary>
        public int Count => _queue.Count;
        public bool IsEmpty => _queue.Count == 0;

        /// <summary>
        /// Adds an item of type <typeparamref name="T"/> to the queue. An event is triggered when the threshold is reached.
        /// </summary>
        /// <param name="item">The item to be added.</param>
        public void Add(T item)
        {
            // This check is made outside the lock, so an add already past it can still enqueue
            // after CompleteAdding returns.
            if (IsAddingCompleted)
                return;

            lock (_queueLock)
            {
                _queue.Enqueue(item);

                // Each add that reaches the threshold empties the queue, so batches normally hold
                // exactly the threshold count.
                if (Count >= _threshold)
                {
                    OnThresholdReached();
                }
            }
        }

        public void Clear()
        {
            lock (_queueLock)
            {
                _queue.Clear();
            }
        }

        public void Flush()
        {
            lock (_queueLock)
            {
                // This fires whatever is queued, even when the queue is empty. The reported
                // Threshold is then the configured value, not the batch size.
                OnThresholdReached();
            }
        }
        /// <summary>
        /// Marks the adding process as complete, preventing any more additions to the queue.
        /// </summary>
        public void CompleteAdding()
        {
            IsAddingCompleted = true;
        }

        private void OnThresholdReached()
        {
            // The batch is copied into the event arguments before the clear below. Listeners keep
            // their items, and the handlers run inside the caller's lock.
            ThresholdReached?.Invoke(this, new ThresholdReachedEventArgs<T>(_threshold, _queue));
            // The queue is cleared even when no handler is subscribed, so a batch that reaches the
            // threshold with no listener is dropped.
            _queue.Clear();
        }
    }

    /// <summary>
    /// Contains parameters for the <see cref="ThresholdReachedEventArgs{T}"/>.
    /// </summary> 
    public class ThresholdReachedEventArgs<T> : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ThresholdReachedEventArgs{T}"/> class.
        /// </summary>    
        public ThresholdReachedEventArgs(int threshold, IEnumerable<T> collection)
        {
            Threshold = threshold;
            // The items are copied into a new queue that belongs to these arguments, because the
            // source queue is cleared right after the event.
            Items = new Queue<T>(collection);
        }
        
        public int Threshold { get; }
        
        public Queue<T> Items { get; }
    }
}
