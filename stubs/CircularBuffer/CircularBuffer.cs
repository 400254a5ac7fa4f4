// Stand-in for the "CircularBuffer" package: a fixed-capacity ring buffer; pushing onto a full
// buffer drops the oldest item. Enumerates from the oldest to the newest item.
using System.Collections;

namespace CircularBuffer
{
    public class CircularBuffer<T> : IEnumerable<T>
    {
        private readonly T[] _buffer;
        private int _start;
        private int _size;

        public CircularBuffer(int capacity)
        {
            if (capacity < 1)
                throw new ArgumentException("Circular buffer cannot have negative or zero capacity.", nameof(capacity));
            _buffer = new T[capacity];
        }

        public int Capacity => _buffer.Length;

        public int Size => _size;

        public bool IsEmpty => _size == 0;

        public bool IsFull => _size == _buffer.Length;

        public void PushBack(T item)
        {
            if (IsFull)
            {
                _buffer[_start] = item;
                _start = (_start + 1) % _buffer.Length;
            }
            else
            {
                _buffer[(_start + _size) % _buffer.Length] = item;
                _size++;
            }
        }

        public void Clear()
        {
            Array.Clear(_buffer);
            _start = 0;
            _size = 0;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < _size; i++)
                yield return _buffer[(_start + i) % _buffer.Length];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
