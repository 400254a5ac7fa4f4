namespace RALBENOR.Data.Extensions;

/// <summary>
/// Provides safe extension methods for collections that avoid index-out-of-range exceptions.
/// </summary>
public static class CollectionExtensions
{
    /// <summary>
    /// Returns the first element or null if the collection is empty.
    /// </summary>
    /// <typeparam name="T">Element type of the collection.</typeparam>
    /// <param name="source">The collection to inspect.</param>
    /// <returns>The first element, or the default value of <typeparamref name="T"/> if empty.</returns>
    /// <remarks>
    /// The safe counterpart to <see cref="Enumerable.First{T}(IEnumerable{T})"/> for reference
    /// types; prevents <see cref="InvalidOperationException"/> on empty collections.
    /// </remarks>
    public static T? SafeFirst<T>(this IEnumerable<T> source)
        where T : class => source.FirstOrDefault();

    /// <summary>
    /// Returns the first element or the specified default if the collection is empty.
    /// </summary>
    /// <typeparam name="T">Element type of the collection.</typeparam>
    /// <param name="source">The collection to inspect.</param>
    /// <param name="defaultValue">The default value to return.</param>
    /// <returns>The first element, or <paramref name="defaultValue"/> if empty.</returns>
    public static T SafeFirst<T>(this IEnumerable<T> source, T defaultValue)
        where T : struct => source.DefaultIfEmpty(defaultValue).First();

    /// <summary>
    /// Returns the element at the specified index or null if the index is out of range.
    /// </summary>
    /// <typeparam name="T">Element type of the collection.</typeparam>
    /// <param name="source">The collection to inspect.</param>
    /// <param name="index">The zero-based index to retrieve.</param>
    /// <returns>
    /// The element at the specified index, or null if <paramref name="index"/> is out of range.
    /// </returns>
    /// <remarks>
    /// Useful where indices may be dynamic (e.g., DMX channel lists that change based on patched fixtures).
    /// </remarks>
    public static T? SafeElementAt<T>(this IEnumerable<T> source, int index)
        where T : class => source.ElementAtOrDefault(index);

    /// <summary>
    /// Returns the element at the specified index or null if the index is out of range.
    /// </summary>
    /// <typeparam name="T">Element type of the array.</typeparam>
    /// <param name="source">The array to inspect.</param>
    /// <param name="index">The zero-based index to retrieve.</param>
    /// <returns>
    /// The element at the specified index, or null if <paramref name="index"/> is out of range.
    /// </returns>
    public static T? SafeElementAt<T>(this T[] source, int index)
        where T : class => index >= 0 && index < source.Length
            ? source[index]
            : null;

    /// <summary>
    /// Returns the element at the specified index or null if the index is out of range.
    /// </summary>
    /// <typeparam name="T">Element type of the collection.</typeparam>
    /// <param name="source">The collection to inspect.</param>
    /// <param name="index">The zero-based index to retrieve.</param>
    /// <returns>
    /// The element at the specified index, or null if <paramref name="index"/> is out of range.
    /// </returns>
    public static T? SafeElementAt<T>(this IList<T> source, int index)
        where T : class => index >= 0 && index < source.Count ? source[index] : null;

    /// <summary>
    /// Determines whether a collection contains an element at the specified index.
    /// </summary>
    /// <typeparam name="T">Element type of the collection.</typeparam>
    /// <param name="source">The collection to inspect.</param>
    /// <param name="index">The zero-based index to check.</param>
    /// <returns>
    /// <c>true</c> if the collection has at least <paramref name="index"/> + 1 elements; otherwise <c>false</c>.
    /// </returns>
    public static bool HasElementAt<T>(this IEnumerable<T> source, int index) => source.Skip(index).Any();

    /// <summary>
    /// Returns a <see cref="List{T}"/> or an empty list if the source is <c>null</c>.
    /// </summary>
    /// <typeparam name="T">Element type of the collection.</typeparam>
    /// <param name="source">The collection to convert.</param>
    /// <returns>A list containing the source elements, or an empty list if <c>null</c>.</returns>
    public static List<T> SafeToList<T>(this IEnumerable<T> source) => source?.ToList() ?? [];

    /// <summary>
    /// Returns an array or an empty array if the source is <c>null</c>, preventing
    /// <see cref="NullReferenceException"/> in bulk operations.
    /// </summary>
    /// <typeparam name="T">Element type of the collection.</typeparam>
    /// <param name="source">The collection to convert.</param>
    /// <returns>An array containing the source elements, or an empty array if <c>null</c>.</returns>
    public static T[] SafeToArray<T>(this IEnumerable<T> source) => source?.ToArray() ?? [];
}
