/*
 * Maps a boolean binding value to one of two configurable objects and back. When the chosen object
 * isn't assignable to the target type, the target type's TypeDescriptor converter converts it.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace RALBENOR.Avalonia.Converters;

public class GenericBooleanConverter : IValueConverter
{
    public object? TrueValue { get; set; }
    public object? FalseValue { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The value must be a bool: a null or non-bool input throws at this cast.
        var result = (bool)value! ? TrueValue : FalseValue;
        if (result != null && targetType.IsAssignableFrom(result.GetType()))
        {
            return result;
        }

        return System.ComponentModel.TypeDescriptor.GetConverter(targetType).ConvertFrom(result);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (TrueValue != null && TrueValue.Equals(value))
            return true;
        if (FalseValue != null && FalseValue.Equals(value))
            return false;

        // Neither object matched by Equals, so TrueValue is converted to the target type and then
        // compared.
        return System.ComponentModel.TypeDescriptor.GetConverter(targetType).ConvertFrom(TrueValue)!.Equals(value);
    }
}
