/*
 * Maps a stored zero-based ushort channel to a one-based double for display, and back, returning
 * null when the input is out of range or not numeric.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace RALBENOR.ViewModels.Dialogs.Preferences;

public sealed class NullableOneBasedChannelConverter : IValueConverter
{
    public static readonly NullableOneBasedChannelConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is ushort ch ? (double)(ch + 1) : 0d;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var v = value switch
        {
            double d  => d,
            decimal m => (double)m,
            _         => double.NaN,
        };
        // NaN fails the range test, so unsupported types give null; fractions truncate, e.g. 2.7
        // becomes 1.
        return v is >= 1 and <= 512 ? (ushort)((ushort)v - 1) : (ushort?)null;
    }
}
