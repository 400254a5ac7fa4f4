/*
 * Returns true when a bound value, or its InitialValue member when it has one, equals the
 * converter parameter; null gives false, and conversion is one-way.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace RALBENOR.Pages.Converters;

public sealed class TrueIfValueEqualsToParameterConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if(value == null)
        {
            return false;
        }

        // Dynamic binding lets any type with an InitialValue member be compared; a value without
        // one throws RuntimeBinderException, which is caught so the plain Equals below runs.
        dynamic dynamicValue = value;
        try
        {
            return dynamicValue.InitialValue.Equals(parameter);
        }
        catch(Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // Value has no usable InitialValue — fall back to default comparison.
        }

        return value.Equals(parameter);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotImplementedException();
}
