using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// Width of a fill bar: the percentage (0-100, first binding) of the track's width (second binding).
/// Used by the licence usage bar of the LED mapping about panel.
/// </summary>
public sealed class PercentageToWidthConverter : IMultiValueConverter
{
    public static readonly PercentageToWidthConverter Instance = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Without both inputs the width stays unset rather than collapsing the bar.
        if (values.Count < 2 || !TryDouble(values[0], out var percentage) || !TryDouble(values[1], out var width))
            return AvaloniaProperty.UnsetValue;

        return width * Math.Clamp(percentage, 0, 100) / 100;
    }

    private static bool TryDouble(object? value, out double result)
    {
        switch (value)
        {
            case double d: result = d; return !double.IsNaN(d);
            case float f: result = f; return !float.IsNaN(f);
            case int i: result = i; return true;
            case long l: result = l; return true;
            case decimal m: result = (double)m; return true;
            default: result = 0; return false;
        }
    }
}
