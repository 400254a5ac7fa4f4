/*
 * Links an enum property to a boolean: Convert tests whether the value equals the enum member
 * named by the parameter, and ConvertBack turns true into that member.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace RALBENOR.Pages.Converters;

public sealed class EnumToBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if(value == null || parameter == null)
        {
            return false;
        }

        string? paramStr = parameter.ToString();
        if(string.IsNullOrEmpty(paramStr))
        {
            return false;
        }

        Type enumType = value.GetType();
        // Parsing ignores case, so parameter "edit" matches member Edit; if the value is not an
        // enum or the text names no member, the code falls back to comparing the value's text with
        // the parameter, ignoring case.
        if(enumType.IsEnum && Enum.TryParse(enumType, paramStr, true, out object? parsed))
        {
            return value.Equals(parsed);
        }

        return value.ToString()?.Equals(paramStr, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only true writes back: false returns DoNothing so the source stays as it is, and the
        // member comes from parsing the parameter against the binding's target enum type.
        if(value is bool b && b && parameter != null)
        {
            string? paramStr = parameter.ToString();
            if(string.IsNullOrEmpty(paramStr))
            {
                return BindingOperations.DoNothing;
            }

            if(targetType.IsEnum && Enum.TryParse(targetType, paramStr, true, out object? parsed))
            {
                return parsed;
            }
        }

        return BindingOperations.DoNothing;
    }
}
