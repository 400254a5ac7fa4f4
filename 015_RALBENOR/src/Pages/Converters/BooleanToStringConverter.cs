/*
 * Maps a bound boolean to one of two strings held as Avalonia styled properties, so XAML can set
 * or bind the texts on the converter, and each Convert call reads their current values. Conversion
 * is one-way.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace RALBENOR.Pages.Converters;

public sealed class BooleanToStringConverter : AvaloniaObject, IValueConverter
{
    /// <summary>
    /// No default is registered, so an unset text comes back as null.
    /// </summary>
    public static readonly StyledProperty<string> ValueForFalseProperty = AvaloniaProperty.Register<BooleanToStringConverter, string>(nameof(ValueForFalse));
    public static readonly StyledProperty<string> ValueForTrueProperty = AvaloniaProperty.Register<BooleanToStringConverter, string>(nameof(ValueForTrue));

    public string ValueForFalse
    {
        get => GetValue(ValueForFalseProperty);
        set => SetValue(ValueForFalseProperty, value);
    }

    public string ValueForTrue
    {
        get => GetValue(ValueForTrueProperty);
        set => SetValue(ValueForTrueProperty, value);
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or non-boolean input selects ValueForFalse.
        bool isOne = value is bool b && b;

        if(!isOne)
        {
            return ValueForFalse;
        }
        else
        {
            return ValueForTrue;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotImplementedException();
}
