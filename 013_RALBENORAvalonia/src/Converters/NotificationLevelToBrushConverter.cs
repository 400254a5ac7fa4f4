/*
 * Picks a themed border brush for a notification level. It maps the level to a resource key and
 * looks that key up in the current application's resources under the active theme variant.
 * Conversion runs one way only.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using RALBENOR.Data.Services;

namespace RALBENOR.Avalonia.Converters;

public sealed class NotificationLevelToBrushConverter : IValueConverter
{
    public static readonly NotificationLevelToBrushConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is NotificationLevel level)
        {
            // Any level not listed here falls back to the information brush key.
            string resourceKey = level switch
            {
                NotificationLevel.Information => "Notification.Info.Border.Brush",
                NotificationLevel.Success => "Notification.Success.Border.Brush",
                NotificationLevel.Warning => "Notification.Warning.Border.Brush",
                NotificationLevel.Error => "Notification.Error.Border.Brush",
                _ => "Notification.Info.Border.Brush"
            };

            if (global::Avalonia.Application.Current!.TryGetResource(resourceKey, global::Avalonia.Application.Current.ActualThemeVariant, out var brush))
                return brush;
        }

        // Both non-level values and keys missing from the resources yield null.
        return null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
