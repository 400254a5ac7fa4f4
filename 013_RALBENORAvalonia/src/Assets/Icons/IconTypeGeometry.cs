using System.ComponentModel;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;

namespace RALBENOR.Avalonia.Assets.Icons;

/// <summary>
/// Resolves an <see cref="IconType"/> to SVG path data: the application resource named by the
/// member's Description (the icon asset name). Icons whose asset is not loaded give null and show
/// as a blank placeholder.
/// </summary>
public static class IconTypeGeometry
{
    public static string AssetName(this IconType icon) =>
        typeof(IconType).GetField(icon.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? icon.ToString();

    public static string? GetGeometry(this IconType icon)
    {
        if (icon == IconType.None || Application.Current is not { } app)
        {
            return null;
        }

        return app.TryFindResource(icon.AssetName(), out var value) && value is string path ? path : null;
    }
}
