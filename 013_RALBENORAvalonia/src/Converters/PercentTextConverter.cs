using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace RALBENOR.Avalonia.Converters;

/// <summary>
/// Shows a percentage as a whole number and reads typed text back; text that is no number leaves
/// the value as it was.
/// </summary>
public sealed class PercentTextConverter : IValueConverter
{
    public static PercentTextConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is double percent ? Math.Round(percent).ToString(culture) : string.Empty;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => double.TryParse(value as string, NumberStyles.Float, culture, out var percent) ? percent : BindingOperations.DoNothing;
}
