/*
 * Selects a border thickness from a bound selected flag: ThicknessForSelected when true, Thickness
 * otherwise. Both start at zero on every side until set, and conversion is one-way.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace RALBENOR.Pages.Converters;

public sealed class UniverseChannelIsSelectedToBorderThicknessConverter : IValueConverter
{
    private Thickness _thickness;
    private Thickness _thicknessForSelected;

    public Thickness Thickness
    {
        get
        {
            return _thickness;
        }
        set
        {
            _thickness = value;
        }
    }

    public Thickness ThicknessForSelected
    {
        get
        {
            return _thicknessForSelected;
        }
        set
        {
            _thicknessForSelected = value;
        }
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The value must be a boxed bool; the unboxing cast throws for null or other types instead
        // of falling back to Thickness.
        bool isSelected = (bool)value!;

        if(isSelected)
        {
            return ThicknessForSelected;
        }
        else
        {
            return Thickness;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotImplementedException();
}
