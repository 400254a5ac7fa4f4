using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace RALBENOR.Avalonia.Localization;

/// <summary>
/// Formats the bound value into the localized control text whose key is the converter parameter
/// (<see cref="ControlText.Format"/>); without a key the value's own text is shown.
/// </summary>
public sealed class ControlTextFormatConverter : IValueConverter
{
    public static ControlTextFormatConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => parameter is string key ? ControlText.Format(key, value) : value?.ToString();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
