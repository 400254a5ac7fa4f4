/*
 * Chooses between two configurable Thickness values from a bound boolean; conversion is one-way.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace RALBENOR.Pages.Converters;

public sealed class BooleanToThicknessConverter : IValueConverter
{
    /// <summary>
    /// Both fields start as the default Thickness, zero on every side, until set from XAML.
    /// </summary>
    private Thickness _valueForFalse;
    private Thickness _valueForTrue;

    public Thickness ValueForFalse
    {
        get
        {
            return _valueForFalse;
        }
        set
        {
            _valueForFalse = value;
        }
    }

    public Thickness ValueForTrue
    {
        get
        {
            return _valueForTrue;
        }
        set
        {
            _valueForTrue = value;
        }
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything other than a boxed true, including null, yields ValueForFalse.
        return value is bool b && b ? ValueForTrue : ValueForFalse;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotImplementedException();
}
