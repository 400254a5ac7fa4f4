/*
 * Computes panel and fader sizes for fixture panels from a fader count and a fader height.
 * Per-fader width builds from content, border and margin into a pitch. Panel width multiplies that
 * pitch and adds margin and border chrome, with a floor. Panel height stacks chrome, header, fader
 * height and fader margins.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace RALBENOR.Avalonia;

/// <summary>
/// Shared layout metrics for fixture panels.
/// </summary>
public static class FixturePanelMetrics
{
    public const double DefaultFaderHeight = 135;
    public const double DefaultFaderScale = 2.6;
    public const double MinimumFaderScale = 0.6;
    public const double MaximumFaderScale = 3.0;

    public static double FaderHeightForScale(double scale)
    {
        double clamped = Math.Clamp(scale, MinimumFaderScale, MaximumFaderScale);
        // Height falls as scale rises: the default 2.6 gives 135, the maximum 3.0 gives 81 and the
        // minimum 0.6 gives 405, rounded to whole units.
        return Math.Round(DefaultFaderHeight * (3.6 - clamped));
    }

    public static double FaderContentWidth { get; } = 34;
    public static Thickness FaderBorder { get; } = new(2);
    public static Thickness FaderMargin { get; } = new(4);
    public static Thickness PanelMargin { get; } = new(2);
    public static Thickness PanelBorder { get; } = new(2);
    public static double HeaderHeight { get; } = 32;
    public static double MinimumPanelWidth { get; } = 120;
    public static double FixtureGap { get; } = 5;
    public static double RowGap { get; } = 5;

    public static double FaderControlWidth =>
        FaderContentWidth + FaderBorder.Left + FaderBorder.Right;

    public static double FaderPitch =>
        FaderControlWidth + FaderMargin.Left + FaderMargin.Right;

    public static Thickness RowGapMargin => new(0, 0, 0, RowGap);

    private static double ChromeWidth =>
        PanelMargin.Left + PanelMargin.Right + PanelBorder.Left + PanelBorder.Right;

    private static double ChromeHeight =>
        PanelMargin.Top + PanelMargin.Bottom + PanelBorder.Top + PanelBorder.Bottom;

    public static double PanelWidth(int faderCount)
    {
        // Negative counts act as zero. Each fader takes 46 (34 content, 2+2 border, 4+4 margin),
        // plus 8 chrome: 3 faders give 146, while 2 give 100 and are raised to 120.
        double widthFromFaders =
            Math.Max(faderCount, 0) * FaderPitch
            + ChromeWidth;

        return Math.Max(widthFromFaders, MinimumPanelWidth);
    }

    public static double PanelHeight(double faderHeight)
    {
        // For a fader height of 135 this adds 8 chrome, 32 header and 8 margin, giving 183.
        return
            ChromeHeight
            + HeaderHeight
            + faderHeight
            + FaderMargin.Top
            + FaderMargin.Bottom;
    }

    public static Size PanelSize(int faderCount, double faderHeight)
    {
        return new Size(
            PanelWidth(faderCount),
            PanelHeight(faderHeight));
    }
}
