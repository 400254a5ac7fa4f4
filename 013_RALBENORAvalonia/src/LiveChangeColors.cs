/*
 * Converts the live-override fader look's palette entries into Avalonia colors once, at type
 * initialization, and keeps one shared immutable brush for the unselected color.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Avalonia;

public static class LiveChangeColors
{
    public static readonly Color Unselected = Color.FromUInt32 (
        FaderLookPalette.Of ( FaderLook.LiveOverride ).Unselected
    );

    public static readonly Color Selected = Color.FromUInt32 (
        FaderLookPalette.Of ( FaderLook.LiveOverride ).Selected
    );

    public static IBrush UnselectedBrush { get; } =
        new ImmutableSolidColorBrush ( Unselected );
}
