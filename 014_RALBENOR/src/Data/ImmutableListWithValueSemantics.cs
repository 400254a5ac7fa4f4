/*
 * Wraps an immutable list so that equality and hashing compare the elements in order rather than
 * list identity. Every IImmutableList member delegates to the wrapped list. Mutating members pass
 * the inner list's new result through WithValueSemantics, so edits keep going through that
 * extension. Instances can be built empty, from an existing immutable list, or from an array or
 * sequence.
 */
using RALBENOR.Utils;
using System.Collections.Immutable;

namespace RALBENOR.Data;

public class ImmutableListWithValueSemantics<T> : IImmutableList<T>, IEquatable<IImmutableList<T>>
{
    private readonly IImmutableList<T> _list;

    public ImmutableListWithValueSemantics()
    {
        _list = Enumerable.Empty<T>().ToImmutableList();
    }

    /// <summary>
    /// Keeps the given list as is, unlike the array and sequence constructors, which pass their
    /// copy through WithValueSemantics.
    /// </summary>
    public ImmutableListWithValueSemantics(IImmutableList<T> list)
    {
        _list = list;
    }

    public ImmutableListWithValueSemantics(T[] array)
    {
        _list = array.ToImmutableList().WithValueSemantics();
    }

    public ImmutableListWithValueSemantics(IEnumerable<T> array)
    {
        _list = array.ToImmutableList().WithValueSemantics();
    }

    public override bool Equals(object? obj) => Equals(obj as IImmutableList<T>);

    /// <summary>
    /// Compares element by element, in order, with the default comparer for T. A null other is
    /// compared as an empty list, so an empty instance equals null.
    /// </summary>
    public bool Equals(IImmutableList<T>? other) => this.SequenceEqual(other ?? ImmutableList<T>.Empty);
    /// <summary>
    /// Folds element hashes in order, starting from 19. For example, hashes 1 then 2 give
    /// 19*19+1=362, then 362*19+2=6880. Equal sequences therefore hash equally, which matches
    /// Equals. Overflow wraps in the default unchecked context.
    /// </summary>
    public override int GetHashCode() => this.Aggregate(19, (a, b) => a * 19 + b.GetHashCode());

    #region boilerplate

    // below just implements the interface by delegating to _list

    public T this[int index] => _list[index];

    public int Count => _list.Count;

    public IImmutableList<T> Add(T value) => _list.Add(value).WithValueSemantics();

    public IImmutableList<T> AddRange(IEnumerable<T> items) => _list.AddRange(items).WithValueSemantics();

    public IImmutableList<T> Clear() => _list.Clear().WithValueSemantics();

    public IEnumerator<T> GetEnumerator() => _list.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _list.GetEnumerator();

    public int IndexOf(T item, int index, int count, IEqualityComparer<T>? equalityComparer) => _list.IndexOf(item, index, count, equalityComparer);

    public IImmutableList<T> Insert(int index, T element) => _list.Insert(index, element).WithValueSemantics();

    public IImmutableList<T> InsertRange(int index, IEnumerable<T> items) => _list.InsertRange(index, items).WithValueSemantics();

    public int LastIndexOf(T item, int index, int count, IEqualityComparer<T>? equalityComparer) => _list.LastIndexOf(item, index, count, equalityComparer);

    public IImmutableList<T> Remove(T value, IEqualityComparer<T>? equalityComparer) => _list.Remove(value, equalityComparer).WithValueSemantics();

    public IImmutableList<T> RemoveAll(Predicate<T> match) => _list.RemoveAll(match).WithValueSemantics();

    public IImmutableList<T> RemoveAt(int index) => _list.RemoveAt(index).WithValueSemantics();

    public IImmutableList<T> RemoveRange(IEnumerable<T> items, IEqualityComparer<T>? equalityComparer) => _list.RemoveRange(items, equalityComparer).WithValueSemantics();

    public IImmutableList<T> RemoveRange(int index, int count) => _list.RemoveRange(index, count).WithValueSemantics();

    public IImmutableList<T> Replace(T oldValue, T newValue, IEqualityComparer<T>? equalityComparer) => _list.Replace(oldValue, newValue, equalityComparer).WithValueSemantics();

    public IImmutableList<T> SetItem(int index, T value) => _list.SetItem(index, value).WithValueSemantics();
    #endregion
}
