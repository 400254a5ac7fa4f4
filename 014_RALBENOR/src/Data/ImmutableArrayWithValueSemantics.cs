/*
 * Wraps an ImmutableArray with element-wise equality. ImmutableArray's own equality compares the
 * underlying array reference, so this class supplies Equals, an order-sensitive hash that agrees
 * with it, and == and != operators. Two instances are equal when they have the same length and
 * pairwise equal elements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace RALBENOR.Data;

public sealed class ImmutableArrayWithValueSemantics<T> : IEquatable<ImmutableArrayWithValueSemantics<T>>, IEnumerable<T>
{
    private readonly ImmutableArray<T> _array;

    public ImmutableArrayWithValueSemantics()
    {
        _array = ImmutableArray<T>.Empty;
    }

    /// <summary>
    /// Passing default(ImmutableArray) leaves _array uninitialized, so Length, indexing and
    /// enumeration then throw.
    /// </summary>
    public ImmutableArrayWithValueSemantics(ImmutableArray<T> array)
    {
        _array = array;
    }

    public ImmutableArrayWithValueSemantics(params T[] items)
    {
        _array = ImmutableArray.Create(items);
    }

    public static ImmutableArrayWithValueSemantics<T> Create(params T[] items) 
        => new(items);

    public T this[int index] => _array[index];

    public int Length => _array.Length;

    // 🔹 Proper structural equality
    public bool Equals(ImmutableArrayWithValueSemantics<T>? other)
    {
        bool result = false;
        // A null other yields a null length, which never equals an int, so comparing with null
        // returns false.
        if (_array.Length == other?._array.Length)
        {
            result = true;
            for(int i = 0; i < _array.Length; i++)
            {
                // The static object.Equals treats two null elements as equal and otherwise uses
                // the element's own Equals.
                if (!Equals(_array[i], other._array[i]))
                {
                    result = false;
                    break;
                }
            }
        }

        return result; 
    }

    public override bool Equals(object? obj)
        => obj is ImmutableArrayWithValueSemantics<T> other && Equals(other);

    public override int GetHashCode()
    {
        unchecked
        {
            int hash = 17;
            foreach (var item in _array)
                hash = hash * 31 + (item is null ? 0 : item.GetHashCode());
            return hash;
        }
    }

    public override string ToString()
        => "[" + string.Join(", ", _array) + "]";

    public IEnumerator<T> GetEnumerator()
    {
        foreach (var item in _array)
            yield return item;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    // Optional but VERY useful operators:

    public static bool operator ==(
        ImmutableArrayWithValueSemantics<T>? left,
        ImmutableArrayWithValueSemantics<T>? right)
        => left is null ? right is null : left.Equals(right);

    public static bool operator !=(
        ImmutableArrayWithValueSemantics<T>? left,
        ImmutableArrayWithValueSemantics<T>? right)
        => !(left == right);
}
