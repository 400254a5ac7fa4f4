using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace RALBENOR.Avalonia.Converters;

/// <summary>
/// Gates a bound visibility behind a pointer-hover.
/// Bindings: value, host-over, overlay-over and keyboard-focus-within.
/// Truth table: value · (NOT host-over OR overlay-over OR keyboard-focus-within).
/// </summary>
public sealed class HoverGateConverter : IMultiValueConverter
{
    /// <summary>
    /// Result is value AND (NOT host-over OR overlay-over OR keyboard-focus-within).
    /// </summary>
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Fewer than four inputs leaves the property unset, rather than hiding or showing it.
        if (values.Count < 4)
            return AvaloniaProperty.UnsetValue;

        var value = ToBool(values[0]);
        var hostOver = ToBool(values[1]);
        var overlayOver = ToBool(values[2]);
        var keyboardFocusWithin = ToBool(values[3]);

        if (!value) return false;
        if (!hostOver) return true;
        return overlayOver || keyboardFocusWithin;
    }

    /// <summary>
    /// Null or a non-bool counts as false.
    /// </summary>
    private static bool ToBool(object? value) => value is bool b && b;
}
