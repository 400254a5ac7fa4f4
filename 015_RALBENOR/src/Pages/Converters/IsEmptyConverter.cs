/*
 * Reports as a bool whether a bound value counts as empty; conversion back throws.
 */
using System;
using System.Collections;
using System.Globalization;
using Avalonia.Data.Converters;

namespace RALBENOR.Pages.Converters;

public sealed class IsEmptyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Case order matters: an int is read as a count, a string matches IEnumerable so "" is
        // empty, and other types such as a long 0 give false.
        bool result = value switch
        {
            null => true,
            int count => count == 0,
            ICollection collection => collection.Count == 0,
            IEnumerable enumerable => !enumerable.GetEnumerator().MoveNext(),
            _ => false
        };

        return result;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException("IsEmptyConverter is one-way: emptiness is derived from the source collection.");
}
