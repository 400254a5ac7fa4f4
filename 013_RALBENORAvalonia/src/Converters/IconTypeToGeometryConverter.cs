using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using RALBENOR.Avalonia.Assets.Icons;

namespace RALBENOR.Avalonia.Converters;

/// <summary>
/// Turns an <see cref="IconType"/> into the geometry of its icon asset, or null when the asset
/// is not loaded.
/// </summary>
public sealed class IconTypeToGeometryConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is IconType icon && icon.GetGeometry() is { } path ? StreamGeometry.Parse(path) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
