/*
 * Turns a bound value into a new Cursor chosen from two configurable standard cursor types;
 * conversion is one-way.
 */
using System;
using Avalonia.Input;
using Avalonia.Data.Converters;
using System.Globalization;

namespace RALBENOR.Pages.Converters;

public class BooleanToCursorConverter : IValueConverter
{
    /// <summary>
    /// True shows a hand by default; the false cursor starts as the enum's default value until set.
    /// </summary>
    private StandardCursorType _cursorForTrue = StandardCursorType.Hand;
    private StandardCursorType _cursorForFalse;

    public StandardCursorType CursorForTrue
    {
        get
        {
            return _cursorForTrue;
        }
        set
        {
            _cursorForTrue = value;
        }
    }

    public StandardCursorType CursorForFalse
    {
        get
        {
            return _cursorForFalse;
        }
        set
        {
            _cursorForFalse = value;
        }
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A non-boolean value counts as true when its text equals the string parameter ignoring
        // case, e.g. a value whose ToString is "Busy" with parameter "busy"; a null value or a
        // missing parameter gives false.
        bool isOne = value is bool b
            ? b
            : value is not null && parameter is string param && string.Equals(value.ToString(), param, StringComparison.OrdinalIgnoreCase);
        return new Cursor(isOne ? CursorForTrue : CursorForFalse);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotImplementedException();
}
