using System.Collections.Immutable;

using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Data.Palettes;

/// <summary>
/// A per-fixture value weighed against another: what it adds to a shared value, and whether it
/// agrees with a sibling's.
/// </summary>
internal static class PaletteValueDeltas
{
    /// <summary>
    /// The value without the channels and colour it holds the same as <paramref name="shared"/>;
    /// null when nothing of its own is left.
    /// </summary>
    public static PaletteValue? WithoutDeltasOf(this PaletteValue value, PaletteValue shared)
    {
        ImmutableDictionary<PaletteChannel, double> own = value.Channels
            .Where(c => !(shared.Channels.TryGetValue(c.Key, out double s) && Same(c.Value, s)))
            .ToImmutableDictionary();
        RgbIntent? colour = value.Colour is { } mine && shared.Colour is { } theirs
            && Same(mine.R, theirs.R) && Same(mine.G, theirs.G) && Same(mine.B, theirs.B)
                ? null
                : value.Colour;
        return own.Count > 0 || colour is not null
            ? new PaletteValue { Channels = own, Colour = colour }
            : null;
    }

    /// <summary>
    /// Whether every channel and the colour of <paramref name="value"/> are held the same by
    /// <paramref name="other"/>.
    /// </summary>
    public static bool IsSubsetAgreeing(this PaletteValue value, PaletteValue other)
    {
        if (value.Colour is { } mine
            && !(other.Colour is { } theirs && Same(mine.R, theirs.R) && Same(mine.G, theirs.G) && Same(mine.B, theirs.B)))
            return false;

        foreach ((PaletteChannel channel, double v) in value.Channels)
            if (!other.Channels.TryGetValue(channel, out double o) || !Same(v, o))
                return false;

        return true;
    }

    private static bool Same(double a, double b) => Math.Abs(a - b) <= Shared.Epsilon;
}
