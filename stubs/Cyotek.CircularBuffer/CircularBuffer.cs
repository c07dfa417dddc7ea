// Stands in for Cyotek's CircularBuffer<T> (Cyotek.Collections.Generic, not served): a ring buffer of a
// fixed capacity. Put adds at the head; when the buffer is full it overwrites the oldest item if
// overwriting is allowed, or throws. Enumeration goes from the oldest item to the newest.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Cyotek.Collections.Generic
{
    public class CircularBuffer<T> : IEnumerable<T>
    {
        private T[] _buffer;
        private int _head;
        private int _size;

        public CircularBuffer(int capacity) : this(capacity, true)
        {
        }

        public CircularBuffer(int capacity, bool allowOverwrite)
        {
            if (capacity < 1)
                throw new ArgumentOutOfRangeException(nameof(capacity), "The capacity must be at least 1.");
            _buffer = new T[capacity];
            AllowOverwrite = allowOverwrite;
        }

        public bool AllowOverwrite { get; set; }

        public int Size => _size;

        /// <summary>
        /// Changing the capacity keeps the newest items that fit.
        /// </summary>
        public int Capacity
        {
            get => _buffer.Length;
            set
            {
                if (value < 1)
                    throw new ArgumentOutOfRangeException(nameof(value), "The capacity must be at least 1.");
                if (value == _buffer.Length)
                    return;
                var items = new List<T>(this);
                var keep = Math.Min(items.Count, value);
                _buffer = new T[value];
                items.CopyTo(items.Count - keep, _buffer, 0, keep);
                _size = keep;
                _head = keep % value;
            }
        }

        public void Put(T item)
        {
            if (_size == _buffer.Length && !AllowOverwrite)
                throw new InvalidOperationException("The buffer is full.");
            _buffer[_head] = item;
            _head = (_head + 1) % _buffer.Length;
            if (_size < _buffer.Length)
                _size++;
        }

        public bool Contains(T item)
        {
            var comparer = EqualityComparer<T>.Default;
            foreach (var value in this)
            {
                if (comparer.Equals(value, item))
                    return true;
            }
            return false;
        }

        public void Clear()
        {
            Array.Clear(_buffer, 0, _buffer.Length);
            _head = 0;
            _size = 0;
        }

        public IEnumerator<T> GetEnumerator()
        {
            int tail = (_head - _size + _buffer.Length) % _buffer.Length;
            for (int i = 0; i < _size; i++)
                yield return _buffer[(tail + i) % _buffer.Length];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
