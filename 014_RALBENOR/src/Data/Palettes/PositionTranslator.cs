/*
 * Translates position palettes by restricting capture and apply to pan and tilt channels. Capture
 * reads their DMX values, sharing keeps what every capture agrees on, and apply turns a value back
 * into channel writes.
 */
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Data.Palettes;

/// <summary>Position-family translator — pan/tilt channels only (ARCHITECTURE.md → Sharing state → Palettes).</summary>
public sealed class PositionTranslator(
) : IPaletteFamilyTranslator
{
    public Fixtures.AttributeCategory Family => Fixtures.AttributeCategory.Position;

    public bool CanShare => true;

    public PaletteValue? Capture(FixtureRecord fixture, Func<Guid, byte> dmxOf) =>
        LevelChannels.CaptureFamily(fixture, Family, type => type is ChannelType.Pan or ChannelType.Tilt, dmxOf);

    public PaletteValue? SharedOf(IReadOnlyList<PaletteValue> captured) => Shared.JointOf(captured);

    /// <summary>
    /// Quality is always Exact here. An empty write set becomes null, so a fixture without matching
    /// pan or tilt channels yields no writes.
    /// </summary>
    public IReadOnlyDictionary<Guid, byte>? Apply(PaletteValue value, FixtureRecord fixture, out ApplyQuality quality)
    {
        quality = ApplyQuality.Exact;

        Dictionary<Guid, byte> writes = [];
        LevelChannels.ApplyFamily(value, fixture, Family, type => type is ChannelType.Pan or ChannelType.Tilt, writes);

        return writes.Count > 0 ? writes : null;
    }
}
