/*
 * Captures and re-applies a fixture's intensity: the Dimmer and Blanking channels of the Intensity
 * family through LevelChannels, plus that fader's level under one extra key when the record has a
 * virtual dimmer. CanShare lets the capture code pull a shared value across fixtures.
 */
using System.Collections.Immutable;

namespace RALBENOR.Data.Palettes;

/// <summary>
/// Captures and applies the intensity family.
/// </summary>
public sealed class IntensityTranslator : IPaletteFamilyTranslator
{
    /// <summary>
    /// Key under which the virtual dimmer's level is stored in the value's channel map.
    /// </summary>
    private static readonly Models.State.Palettes.PaletteChannel VirtualDimmerTag = new Models.State.Palettes.PaletteChannel(Fixtures.ChannelType.Dimmer, 0);

    public Fixtures.AttributeCategory Family => Fixtures.AttributeCategory.Intensity;

    public bool CanShare => true;

    /// <summary>Captures the levels, and the virtual dimmer level scaled by the colour when the record has one.</summary>
    public Models.State.Palettes.PaletteValue? Capture(
        Fixtures.FixtureRecord fixture,
        Func<Guid, byte> dmxOf
    )
    {
        Models.State.Palettes.PaletteValue? levels = LevelChannels.CaptureFamily(fixture, this.Family, (Fixtures.ChannelType type) => type is Fixtures.ChannelType.Dimmer or Fixtures.ChannelType.Blanking, dmxOf);
        if (!fixture.HasVirtualDimmer)
        {
            return levels;
        }
        // The fader byte is scaled to 0..1 and then multiplied by the wheel level. For example, a
        // fader at 255 with a wheel level of 0.5 gives 0.5.
        double dimmerLevel = dmxOf(Models.State.VirtualDimmer.FaderId(fixture.Id)) / 255.0 * ColourTranslator.WheelLevel(fixture, dmxOf);
        return new Models.State.Palettes.PaletteValue
        {
            Channels = (levels?.Channels ?? ImmutableDictionary<Models.State.Palettes.PaletteChannel, double>.Empty).SetItem(VirtualDimmerTag, dimmerLevel)
        };
    }

    public Models.State.Palettes.PaletteValue? SharedOf(IReadOnlyList<Models.State.Palettes.PaletteValue> captured)
    {
        return Shared.JointOf(captured);
    }

    /// <summary>Applies a value to a fixture, the tagged level reaching that fixture's virtual dimmer.</summary>
    public IReadOnlyDictionary<Guid, byte>? Apply(
        Models.State.Palettes.PaletteValue value,
        Fixtures.FixtureRecord fixture,
        out ApplyQuality quality
    )
    {
        quality = ApplyQuality.Exact;
        Dictionary<Guid, byte> levels = [];
        LevelChannels.ApplyFamily(value, fixture, this.Family, (Fixtures.ChannelType type) => type is Fixtures.ChannelType.Dimmer or Fixtures.ChannelType.Blanking, levels);
        double dimmerLevel;
        if (fixture.HasVirtualDimmer && value.Channels.TryGetValue(VirtualDimmerTag, out dimmerLevel))
        {
            // ToByte clamps and rounds half away from zero, so 0.5 becomes 127.5 and then 128.
            levels[Models.State.VirtualDimmer.FaderId(fixture.Id)] = LevelChannels.ToByte(dimmerLevel);
        }
        // Returns null rather than an empty map when nothing in the value reached this fixture.
        if (levels.Count == 0)
        {
            return null;
        }
        return levels;
    }
}
