/*
 * Maps a bound boolean to one of two brushes. The brushes are Avalonia styled properties, so XAML
 * can set or bind them on the converter instance, and each Convert call reads their current
 * values. Conversion is one-way.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace RALBENOR.Pages.Converters;

public sealed class BooleanToBrushConverter : AvaloniaObject, IValueConverter
{
    /// <summary>
    /// No default is registered, so an unset brush comes back as null.
    /// </summary>
    public static readonly StyledProperty<IBrush> BrushForFalseProperty = AvaloniaProperty.Register<BooleanToBrushConverter, IBrush>(nameof(BrushForFalse));
    public static readonly StyledProperty<IBrush> BrushForTrueProperty = AvaloniaProperty.Register<BooleanToBrushConverter, IBrush>(nameof(BrushForTrue));

    public IBrush BrushForFalse
    {
        get => GetValue(BrushForFalseProperty);
        set => SetValue(BrushForFalseProperty, value);
    }

    public IBrush BrushForTrue
    {
        get => GetValue(BrushForTrueProperty);
        set => SetValue(BrushForTrueProperty, value);
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or any non-boolean input counts as false and selects BrushForFalse.
        bool isOne = value is bool b && b;

        if(!isOne)
        {
            return BrushForFalse;
        }
        else
        {
            return BrushForTrue;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotImplementedException();
}
