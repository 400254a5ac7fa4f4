/*
 * Picks one of two configurable doubles from a bound boolean; both start at 0 until set, and there
 * is no conversion back.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace RALBENOR.Pages.Converters;

public class BooleanToDoubleConverter : IValueConverter
{
    private double _valueForFalse;
    private double _valueForTrue;

    public double ValueForFalse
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

    public double ValueForTrue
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
        // The value must be a boxed bool: this unboxing cast throws for null or any other type,
        // unlike the pattern checks in the sibling converters.
        bool isOne = (bool)value!;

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
