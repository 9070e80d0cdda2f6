using System;

namespace SelvelorToolsLibrary
{
    /// <summary>
    /// Fixed-size first-in first-out buffer. Pushing into a full buffer overwrites the oldest item.
    /// </summary>
    public class RingBuffer<T>
    {
        #region members
        readonly T[] _items;
        int _head = 0;
        int _count = 0;
        #endregion

        #region constructors
        public RingBuffer(int capacity)
        {
            _items = new T[capacity];
        }
        #endregion

        #region properties
        public int BufferOccupancy => _count;
        #endregion

        #region publicAPI
        /// <summary>
        /// Appends an item; when the buffer is full the oldest item is dropped.
        /// </summary>
        public void Push(T item)
        {
            _items[(_head + _count) % _items.Length] = item;
            if (_count == _items.Length)
                _head = (_head + 1) % _items.Length;
            else
                _count++;
        }

        /// <summary>
        /// Removes and returns the oldest item; throws when the buffer is empty.
        /// </summary>
        public T Pop()
        {
            if (_count == 0)
                throw new InvalidOperationException("RingBuffer is empty.");

            T item = _items[_head];
            _head = (_head + 1) % _items.Length;
            _count--;
            return item;
        }
        #endregion
    }
}
