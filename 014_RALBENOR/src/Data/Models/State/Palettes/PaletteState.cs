using System.Collections.Immutable;
using System.Numerics;

using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.Models.State.Palettes;

public sealed record PaletteState
{
    public required Guid Id { get; init; }

    public required string Name { get; init; }

    /// <summary>
    /// Position is a plain int with no default set, so it starts at 0.
    /// </summary>
    public int Position { get; init; }

    // Stored by family only. PaletteState holds no reference to a fixture group.
    // So empty means a palette with no families, distinct from one whose every family is empty.
    public ImmutableDictionary<AttributeCategory, PaletteFamilyValues> Families { get; init; } = ImmutableDictionary<AttributeCategory, PaletteFamilyValues>.Empty;
}

public sealed record PaletteFamilyValues
{
    public PaletteValue? Shared { get; init; }

    // Unset until the family has one.
    public Vector3? Spot { get; init; }

    /// <summary>
    /// Keyed by fixture Id. Each fixture holds at most one value per family.
    /// </summary>
    public ImmutableDictionary<Guid, PaletteValue> PerFixture { get; init; } = ImmutableDictionary<Guid, PaletteValue>.Empty;
}

public sealed record PaletteValue
{
    // One per channel. A physical fixture can have more than one of a kind, so Occurrence disambiguates which one.
    public ImmutableDictionary<PaletteChannel, double> Channels { get; init; } = ImmutableDictionary<PaletteChannel, double>.Empty;

    // Null means the palette doesn't hold the colour, left as it is; Off is held.
    public RgbIntent? Colour { get; init; }
}

/// <summary>
/// The key is the pair. For example, (Type, 0) and (Type, 1) are the first and second channel of
/// the same type on one fixture.
/// </summary>
public readonly record struct PaletteChannel(ChannelType Type, int Occurrence);

public readonly record struct RgbIntent(double R, double G, double B)
{
    /// <summary>
    /// Off is `default`, so it equals a value of (0, 0, 0) set explicitly.
    /// </summary>
    public static RgbIntent Off => default;

    /// <summary>
    /// This uses exact comparison, so a component that is very small but not zero is not off.
    /// </summary>
    public bool IsOff => R == 0 && G == 0 && B == 0;
}
