using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Thread-safe class to represent a FIFO queue.
/// </summary>
/// <remarks>
/// <para>After instantiation of the ConcurrentQueue object, the queue is empty and has a default initial</para>
/// <para>capacity. As elements are added to the ConcurrentQueue, the capacity is automatically increased</para>
/// <para>as required by reallocating the internal array.</para>
/// <para>The Capacity is the number of elements that the ConcurrentQueue can store. Count is the number</para>
/// <para>of elements that are actually in the ConcurrentQueue.</para>
/// <para>The capacity can be decreased by calling TrimExcess. </para>
/// </remarks>
namespace AppAccessLog.Utils
{
    /// <summary>
    /// Hides Queue&lt;T&gt; members with locked versions, which only applies when the object is
    /// used through this type; calls through a Queue&lt;T&gt; reference bypass the lock.
    /// </summary>
    public class ConcurrentQueue<T> : Queue<T>
    {
        private object _sync = new object();

        #region Override Properties

        /// <summary>
        /// Gets the number of elements contained in the Queue.
        /// </summary>
        public new int Count
        {
            get
            {
                lock (_sync)
                {
                    return base.Count;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether access to the Queue is synchronized (thread-safe).
        /// </summary>
        private new bool IsSynchronized
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets an object that can be used to synchronize access to the Queue. 
        /// </summary>
        private new object SyncRoot
        {
            get
            {
                return this._sync;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Removes all objects from the Queue.
        /// </summary>
        public new void Clear()
        {
            lock (_sync)
            {
                base.Clear();
            }
        }

        /// <summary>
        /// Determines whether an element is in the Queue.
        /// </summary>
        /// <param name="item">The Object to locate in the Queue. The value can be null for reference types.</param>
        /// <returns>true if item is found in the Queue; otherwise, false.</returns>
        public new bool Contains(T item)
        {
            lock (_sync)
            {
                return base.Contains(item);
            }
        }

        /// <summary>
        /// Copies the Queue elements to an existing one-dimensional Array, starting at the specified array index.
        /// </summary>
        /// <param name="array">The one-dimensional Array that is the destination of the elements copied from Queue. The Array must have zero-based indexing.</param>
        /// <param name="arrayIndex">The zero-based index in array at which copying begins.</param>
        public new void CopyTo(T[] array, int arrayIndex)
        {
            lock (_sync)
            {
                base.CopyTo(array, arrayIndex);
            }
        }

        /// <summary>
        /// Removes and returns the object at the beginning of the Queue.
        /// </summary>
        /// <returns>The object that is removed from the beginning of the Queue.</returns>
        public new T Dequeue()
        {
            lock (_sync)
            {
                return base.Dequeue();
            }
        }

        /// <summary>
        /// Adds an object to the end of the Queue.
        /// </summary>
        /// <param name="item">The object to add to the Queue. The value can be null for reference types.</param>
        public new void Enqueue(T item)
        {
            lock (_sync)
            {
                base.Enqueue(item);
            }
        }

        /// <summary>
        /// Returns an enumerator that iterates through the ConcurrentQueue
        /// </summary>
        /// <returns>A ConcurrentQueue.Enumerator for the ConcurrentQueue</returns>
        public new ConcurrentEnumerator GetEnumerator()
        {
            // Enumerates a snapshot taken under the lock, so later changes do not affect the loop.
            return new ConcurrentEnumerator(this.ToArray());
        }

        /// <summary>
        /// Returns the object at the beginning of the Queue without removing it.
        /// </summary>
        /// <returns>The object at the beginning of the Queue.</returns>
        public new T Peek()
        {
            lock (_sync)
            {
                return base.Peek();
            }
        }

        /// <summary>
        /// Copies the Queue elements to a new array.
        /// </summary>
        /// <returns>A new array containing elements copied from the Queue.</returns>
        public new T[] ToArray()
        {
            lock (_sync)
            {
                return base.ToArray();
            }
        }

        /// <summary>
        /// Sets the capacity to the actual number of elements in the Queue.
        /// </summary>
        public new void TrimExcess()
        {
            lock (_sync)
            {
                base.TrimExcess();
            }
        }

        #endregion

        #region Concurrent Enumerator

        /// <summary>
        /// Thread Safe Enumerator for containing ConcurrentQueue
        /// </summary>
        public struct ConcurrentEnumerator : IEnumerator<T>
        {
            private T[] theArray;
            private uint i;

            /// <summary>
            /// Constructor.
            /// </summary>
            /// 
            /// <param name="array"></param>
            /// 
            public ConcurrentEnumerator(T[] array)
            {
                this.theArray = array;
                this.i = 0;
            }

            /// <summary>
            /// Gets the element in the ConcurrentQueue at the current position of the enumerator
            /// </summary>
            /// 
            /// <returns>The element in the ConcurrentQueue at the current position of the enumerator</returns>
            /// 
            object IEnumerator.Current
            {
                get
                {
                    return this.Current;
                }
            }

            /// <summary>
            /// Gets the element in the ConcurrentQueue at the current position of the enumerator
            /// </summary>
            /// 
            /// <returns>The element in the ConcurrentQueue at the current position of the enumerator</returns>
            /// 
            public T Current
            {
                get
                {
                    try
                    {
                        // i counts from 1 after MoveNext, so i - 1 indexes the current item;
                        // reading before MoveNext underflows the uint and throws.
                        return this.theArray[this.i - 1];
                    }
                    catch (IndexOutOfRangeException)
                    {
                        throw new InvalidOperationException();
                    }
                }
            }

            /// <summary>
            /// Releases all resources of ConcurrentQueue.ConcurrentEnumerator 
            /// </summary>
            public void Dispose()
            {
                // The items in the snapshot still belong to the queue, so none of them is disposed.
            }

            /// <summary>
            /// Advances the enumerator to the next element in the ConcurrentQueue.
            /// </summary>
            /// 
            /// <returns>True if the the enumeration has advanced to the next element</returns>
            /// <returns>False if the enumeration has reached the end of the ConcurrentQueue</returns>
            /// 
            public bool MoveNext()
            {
                // Keeps returning false past the end, while i continues to grow.
                return ++this.i <= this.theArray.Length;
            }

            /// <summary>
            /// Sets the enumerator to its initial position which is before the first element in the ConcurrentQueue.
            /// </summary>
            public void Reset()
            {
                this.i = 0;
            }
        }

        #endregion
    }
}
