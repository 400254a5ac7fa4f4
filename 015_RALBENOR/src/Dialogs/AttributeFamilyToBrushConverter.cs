using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using RALBENOR.Data.Enums;

namespace RALBENOR.Dialogs;

/// <summary>
/// Converter that maps AttributeFamily to Avalonia theme brushes.
/// Used for dynamic coloring in the detail panel based on the current attribute family.
/// </summary>
/// <remarks>
/// Maps attribute families to semantic theme brushes:
/// <list type="bullet">
/// <item>Midi → Mode.Midi.Brush</item>
/// <item>Oscillator → Mode.Oscillator.Brush</item>
/// <item>Extended → Accent.Primary.Brush</item>
/// <item>Effects → State.Success.Brush</item>
/// <item>Any other family → Text.Secondary.Brush (Universal uses Surface.Primary.Brush for "fill")</item>
/// </list>
/// Supports three output modes via ConverterParameter:
/// <list type="bullet">
/// <item>"solid" (default): Full opacity brush for accent line</item>
/// <item>"fill": 10% opacity brush for background tint</item>
/// <item>"border": 50% opacity brush for border separator</item>
/// </list>
/// </remarks>
public sealed class AttributeFamilyToBrushConverter : IValueConverter
{
    /// <summary>
    /// Static instance for convenient XAML `x:Static` reference and reuse.
    /// </summary>
    public static readonly AttributeFamilyToBrushConverter Instance = new();

    /// <summary>
    /// Maps AttributeFamily to theme resource key.
    /// </summary>
    private static string GetResourceKey(AttributeFamily family)
    {
        return family switch
        {
            AttributeFamily.Midi => "Mode.Midi.Brush",
            AttributeFamily.Oscillator => "Mode.Oscillator.Brush",
            AttributeFamily.Extended => "Accent.Primary.Brush",
            AttributeFamily.Effects => "State.Success.Brush",
            _ => "Text.Secondary.Brush"
        };
    }

    /// <inheritdoc />
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Handle null or non-AttributeFamily values
        if (value is not AttributeFamily family)
        {
            return Brushes.Gray;
        }

        // Get current application theme
        global::Avalonia.Application app = global::Avalonia.Application.Current;
        if (app is null)
        {
            return Brushes.Gray;
        }

        // A non-string or missing parameter falls back to "solid"; an unrecognised string is
        // treated like "border" at 50%.
        string mode = parameter as string ?? "solid";

        // Universal: no family chrome at all. Honoring "fill" here would
        // give the universal row an accent-colored background tint;
        // paint it the surrounding Surface.Primary color instead so the row sits
        // as one continuous strip and the children stay visible through it.
        if (family == AttributeFamily.Universal && mode == "fill")
        {
            IBrush surfaceBrush = GetBrush(app, "Surface.Primary.Brush");
            return surfaceBrush ?? Brushes.Gray;
        }

        // Try to get the resource from current theme
        IBrush resourceBrush = GetBrush(app, GetResourceKey(family));

        if (mode == "solid")
        {
            return resourceBrush ?? Brushes.Gray;
        }

        // Otherwise we need to downcast to SolidColorBrush to tweak the opacity
        if (resourceBrush is not ISolidColorBrush solid)
        {
            return resourceBrush ?? Brushes.Gray;
        }

        double opacity = mode == "fill" ? 0.10 : 0.50;

        // A new brush is made per call, so the theme brush itself is never changed.
        return new SolidColorBrush(solid.Color, opacity);
    }

    private static IBrush GetBrush(global::Avalonia.Application app, string key)
    {
        // Resolved against the current theme variant, so a theme switch yields the new colour on
        // the next conversion.
        return app.TryGetResource(key, app.ActualThemeVariant, out object rawBrush) && rawBrush is IBrush brush ? brush : null;
    }

    /// <inheritdoc />
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
