// Stand-in for the CircularBuffer package: a fixed-capacity ring where PushBack overwrites the
// oldest element once full; enumerates from the oldest to the newest element.
using System;
using System.Collections;
using System.Collections.Generic;

namespace CircularBuffer;

public class CircularBuffer<T> : IEnumerable<T>
{
    private readonly T[] _buffer;
    private int _start;
    private int _size;

    public CircularBuffer(int capacity)
    {
        if (capacity < 1) throw new ArgumentException("Circular buffer cannot have negative or zero capacity.", nameof(capacity));
        _buffer = new T[capacity];
    }

    public int Capacity => _buffer.Length;
    public int Size => _size;
    public bool IsEmpty => _size == 0;

    public void PushBack(T item)
    {
        if (_size == _buffer.Length)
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
        for (int i = 0; i < _size; i++) yield return _buffer[(_start + i) % _buffer.Length];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
