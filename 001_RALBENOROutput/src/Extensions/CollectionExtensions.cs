/*
 * Adds extension members that view an array, or wrap a single value, as the common collection
 * interfaces.
 */
namespace RALBENOR.Output.Extensions;

internal static class CollectionExtensions
{
    extension<T>(T[] array)
    {
        // Returns the same array, not a copy, so writes change it and its size stays fixed.
        public IList<T> ToIList() => array;
        public ICollection<T> ToICollection() => array;
        public IEnumerable<T> ToIEnumerable() => array;
        public IReadOnlyList<T> ToIReadOnlyList() => array;
        public IReadOnlyCollection<T> ToIReadOnlyCollection() => array;
    }

    extension<T>(T item)
    {
        // Each call builds a new collection holding only this item.
        public IList<T> ToIList() => [item];
        public ICollection<T> ToICollection() => [item];
        public IEnumerable<T> ToIEnumerable() => [item];
        public IReadOnlyList<T> ToIReadOnlyList() => [item];
        public IReadOnlyCollection<T> ToIReadOnlyCollection() => [item];
    }
}
