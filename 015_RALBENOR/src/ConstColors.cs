/*
 * Holds one lazily built, process-wide set of theme brushes and palette colors looked up in the
 * running Avalonia application's resources. The values are read once, at construction, for the
 * theme variant active at that moment. Nothing in the class reloads them, so a later theme switch
 * does not change what callers get. If Instance is first read off the UI thread or before an
 * application exists, every brush stays a new empty SolidColorBrush and both colors keep their
 * default value.
 */
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Media;

namespace RALBENOR;

/// <summary>
/// Caches frequently used color resources from AppResources.axaml for efficient access
/// </summary>
public class ConstColors
{
    /// <summary>
    /// Lazy's default thread-safe mode builds the single instance once, on whichever thread first
    /// reads Instance, and that thread decides whether the lookups below can run.
    /// </summary>
    private static readonly Lazy<ConstColors> _instance = new(() => new ConstColors());
    public static ConstColors Instance => _instance.Value;

    // Text colors
    public SolidColorBrush TextPrimaryBrush { get; private set; } = new();
    public SolidColorBrush TextSecondaryBrush { get; private set; } = new();
    public SolidColorBrush TextBleakBrush { get; private set; } = new();

    // Base colors
    public SolidColorBrush SurfaceBaseBrush { get; private set; } = new();
    public SolidColorBrush SurfacePrimaryBrush { get; private set; } = new();
    public SolidColorBrush SurfaceElevatedBrush { get; private set; } = new();

    // Accent colors
    public SolidColorBrush AccentPrimaryBrush { get; private set; } = new();

    // Palette colors
    public Color AccentPrimary { get; private set; }
    public Color TextBleak { get; private set; }

    private ConstColors()
    {
        // Each lookup checks on its own for the UI thread and a running application, and silently
        // skips when either is missing.
        CacheThemeColors();
        CacheResourceColors();
    }

    /// <summary>
    /// Generates a random color
    /// </summary>
    public Color GetRandomColor()
    {
        return Avalonia.Views.Controls.Utils.ColorUtils.GetRandomAvaloniaColor();
    }

    /// <summary>
    /// Reads the palette colors used for bleak text and the primary accent
    /// from the current theme.
    /// </summary>
    private void CacheThemeColors()
    {
        if (!Dispatcher.UIThread.CheckAccess()) return;

        var app = global::Avalonia.Application.Current;
        if (app is null) return;

        var theme = app.ActualThemeVariant;
        // A resource that exists but is not a Color, such as a brush, is ignored and the property
        // keeps its default.
        if (app.TryFindResource("Neutral.200", theme, out var bleak) && bleak is Color bleakColor)
            TextBleak = bleakColor;
        if (app.TryFindResource("Blue.500", theme, out var accent) && accent is Color accentColor)
            AccentPrimary = accentColor;
    }

    private void CacheResourceColors()
    {
        if (!Dispatcher.UIThread.CheckAccess()) return;

        var app = global::Avalonia.Application.Current;
        if (app is null) return;

        var theme = app.ActualThemeVariant;

        if (app.TryFindResource("Text.Primary.Brush", theme, out var textPrimaryBrushObj))
            TextPrimaryBrush = Avalonia.AvaloniaColors.GetBrush(textPrimaryBrushObj) ?? TextPrimaryBrush;

        if (app.TryFindResource("Text.Secondary.Brush", theme, out var textSecondaryBrushObj))
            TextSecondaryBrush = Avalonia.AvaloniaColors.GetBrush(textSecondaryBrushObj) ?? TextSecondaryBrush;

        if (app.TryFindResource("Text.Bleak.Brush", theme, out var textBleakBrushObj))
            TextBleakBrush = Avalonia.AvaloniaColors.GetBrush(textBleakBrushObj) ?? TextBleakBrush;

        if (app.TryFindResource("Surface.Base.Brush", theme, out var surfaceBaseBrushObj))
            SurfaceBaseBrush = Avalonia.AvaloniaColors.GetBrush(surfaceBaseBrushObj) ?? SurfaceBaseBrush;

        if (app.TryFindResource("Surface.Primary.Brush", theme, out var surfacePrimaryBrushObj))
            SurfacePrimaryBrush = Avalonia.AvaloniaColors.GetBrush(surfacePrimaryBrushObj) ?? SurfacePrimaryBrush;

        if (app.TryFindResource("Surface.Elevated.Brush", theme, out var surfaceElevatedBrushObj))
            SurfaceElevatedBrush = Avalonia.AvaloniaColors.GetBrush(surfaceElevatedBrushObj) ?? SurfaceElevatedBrush;

        if (app.TryFindResource("Accent.Primary.Brush", theme, out var accentPrimaryBrushObj))
            AccentPrimaryBrush = Avalonia.AvaloniaColors.GetBrush(accentPrimaryBrushObj) ?? AccentPrimaryBrush;
    }
}
