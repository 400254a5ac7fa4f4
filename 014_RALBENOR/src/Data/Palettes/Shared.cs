using System.Collections.Immutable;

using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Data.Palettes;

/// <summary>
/// The palette machinery, once. Everything here is vocabulary-driven: which
/// channels are relevant is a question of the channel's type against the
/// family (<see cref="ChannelKinds"/>) — never an enumeration of fixture types
/// (ARCHITECTURE.md → Sharing state → Palettes).
/// </summary>
internal static class Shared
{
    /// <summary>Half a 16-bit step — the universal "exact" tolerance.</summary>
    public const double Epsilon = 0.5 / 65535.0;

    /// <summary>
    /// Shutter and slot-family (Gobo, Beam) channels are per-fixture state,
    /// never part of a shared pool.
    /// </summary>
    public static bool IsControl(ChannelType type) =>
        type == ChannelType.Shutter || ChannelKinds.PaletteFamily(type) is
            Fixtures.AttributeCategory.Gobo or Fixtures.AttributeCategory.Beam;

    public static bool ValuesEqual(PaletteValue a, PaletteValue b)
    {
        // A colour on one side only is a difference, even when every channel matches.
        if (a.Colour.HasValue != b.Colour.HasValue)
            return false;

        if (a.Colour is { } ca && b.Colour is { } cb && !(Same(ca.R, cb.R) && Same(ca.G, cb.G) && Same(ca.B, cb.B)))
            return false;

        // Equal counts plus every key of a found in b means the key sets match, so one pass over a
        // suffices.
        if (a.Channels.Count != b.Channels.Count)
            return false;

        foreach ((PaletteChannel channel, double value) in a.Channels)
            if (!b.Channels.TryGetValue(channel, out double other) || !Same(value, other))
                return false;

        return true;
    }

    private static bool SameColour(RgbIntent a, RgbIntent b) => Same(a.R, b.R) && Same(a.G, b.G) && Same(a.B, b.B);

    /// <summary>
    /// Inclusive tolerance: values up to half a 16-bit step apart count as the same, e.g. 0.5 and
    /// 0.5 + 0.000007 are equal.
    /// </summary>
    private static bool Same(double a, double b) => Math.Abs(a - b) <= Epsilon;

    /// <summary>
    /// Exact-or-none over <paramref name="captured"/> — two-layer sharing
    /// (CONCEPT.md → The journey into the designer → The create pole).
    /// Shutter and slot channels never share; they stay with each fixture.
    /// </summary>
    public static PaletteValue? JointOf(IReadOnlyList<PaletteValue> captured)
    {
        // An empty capture list shares nothing rather than treating an empty value as shared.
        if (captured.Count == 0)
            return null;

        PaletteValue first = captured[0];
        // Colour is only a candidate when every source has one; a single source without colour
        // drops colour from the shared value.
        RgbIntent? colour = captured.All(v => v.Colour is not null) ? first.Colour : null;

        // Colour intent is a trio by definition (ARCHITECTURE.md → Sharing
        // state → The palette vocabulary): every source captured it and
        // within a hair, or nothing is shared at all
        if (colour is { } mine && captured.Any(v => !SameColour(mine, v.Colour!.Value)))
            return null;

        ImmutableDictionary<PaletteChannel, double>.Builder shared = ImmutableDictionary.CreateBuilder<PaletteChannel, double>();
        // Only the first value's channels are candidates, so a channel missing from the first
        // source is never shared.
        foreach ((PaletteChannel channel, double value) in first.Channels)
        {
            if (IsControl(channel.Type))
                continue; // shutter and slot channels stay per fixture

            bool everywhere = true;
            foreach (PaletteValue v in captured)
            {
                // A channel absent from some source is skipped, not a failure; the other channels
                // may still be shared.
                if (!v.Channels.TryGetValue(channel, out double other))
                {
                    everywhere = false;
                    break;
                }
                // One differing channel voids the whole result, not just that channel:
                // exact-or-none.
                if (!Same(value, other))
                    return null; // values differ → nothing shared
            }
            if (everywhere)
                shared[channel] = value;
        }

        // Null rather than an empty value, so callers can treat "nothing shared" by a single
        // check.
        if (shared.Count == 0 && colour is null)
            return null;

        return new PaletteValue { Channels = shared.ToImmutable(), Colour = colour };
    }

    /// <summary>
    /// A subset's resolution within a shared value: channels the final value
    /// does not know stay shared (CONCEPT.md → Palettes with partial meaning).
    /// The shared colour survives only when the final value sets no colour.
    /// </summary>
    public static PaletteValue? StillShared(PaletteValue shared, PaletteValue final)
    {
        ImmutableDictionary<PaletteChannel, double> overlap = shared.Channels.Where(IsShared).ToImmutableDictionary();
        // Any colour in the final value replaces the shared colour wholesale, because colour is
        // one trio, never split per component.
        RgbIntent? colour = final.Colour.HasValue ? null : shared.Colour;
        return overlap.Count > 0 || colour is not null
            ? new PaletteValue { Channels = overlap, Colour = colour }
            : null;

        // Shared channels survive only where the final value leaves them unset.
        bool IsShared(KeyValuePair<PaletteChannel, double> c) => !final.Channels.ContainsKey(c.Key);
    }

    /// <summary>The per-fixture part of a value: its shutter and slot channels, or null when it has none.</summary>
    public static PaletteValue? ControlOf(PaletteValue value)
    {
        // The control part carries no colour even when the value has one.
        ImmutableDictionary<PaletteChannel, double> control = value.Channels.Where(c => IsControl(c.Key.Type)).ToImmutableDictionary();
        return control.Count > 0 ? new PaletteValue { Channels = control } : null;
    }

    /// <summary>
    /// Layers <paramref name="counterpart"/> over <paramref name="baseValue"/>:
    /// its channels and colour win, everything else of the base is kept
    /// (CONCEPT.md → Palettes with partial meaning). Either side may be absent.
    /// </summary>
    public static PaletteValue? Reaffirm(PaletteValue? baseValue, PaletteValue? counterpart)
    {
        if (baseValue is null)
            return counterpart;

        if (counterpart is null)
            return baseValue;

        // SetItems lets counterpart entries overwrite base entries with the same key and keeps the
        // rest.
        return new PaletteValue
        {
            Channels = baseValue.Channels.SetItems(counterpart.Channels),
            Colour = counterpart.Colour ?? baseValue.Colour,
        };
    }
}
