/*
 * Builds a fixture's beam capabilities from its coarse channels: zoom, iris, prism, frost, effect
 * wheels, gobo wheels, a colour wheel and a prism-rotation channel. Each found channel becomes a
 * ChannelFunction whose ranges come from Ranges. Ranges turns each enriched preset into a
 * FunctionRange, adding a wheel slot when slots are given, a rotation or shake speed from SpeedOf
 * and a level from LevelOf. Build calls Beam only after the fixture kind is known, because the
 * zoom fallback angles depend on that kind.
 */
using System.Collections.Immutable;
using System.Text.RegularExpressions;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Fixtures.Gdtf;
using RALBENOR.Data.Fixtures.Wheels;
using RALBENOR.Utils;

namespace RALBENOR.Rendering.Stage.Profiles;

public static partial class FixtureProfileBuilder
{
    private static BeamCapabilities Beam(ChannelRecord[] channels, int baseOffset, GdtfFixtureEntry? gdtf,
        FixtureKind kind)
    {
        // Fine channels are dropped, so FindChannel and the effect-wheel scan only ever see coarse
        // channels; WheelsOf still passes the full channel array to WheelGrouping.
        ChannelRecord[] wheelCandidates = [.. channels.Where(c => !IsFine(c))];
        ChannelRecord? FindChannel(ChannelType type) => wheelCandidates.FirstOrDefault(c => Function(c) == type);
        ChannelRef ChannelRefOf(ChannelRecord channel) => new(baseOffset + channel.Offset, null);

        ChannelFunction? FunctionOf(ChannelRecord? channel, int levelMode = 0) => channel is null
            ? null
            : new ChannelFunction(ChannelRefOf(channel), Ranges(channel, null, levelMode));

        WheelCapability WheelCapabilityOf(ChannelRecord channel, ChannelRecord? rotation, WheelSlotKind kind)
        {
            var (slots, wheelSlots) = GobosOf(channel, kind, gdtf);
            return new WheelCapability(
                new ChannelFunction(ChannelRefOf(channel), Ranges(channel, slots, 0)),
                FunctionOf(rotation, 0), wheelSlots);
        }

        IEnumerable<(int Offset, WheelCapability Wheel)> WheelsOf(ChannelType type, WheelSlotKind kind) =>
            WheelGrouping.WheelsOf(type, channels, WheelOf).Select(group =>
                ((int)group.Wheel.Offset, WheelCapabilityOf(group.Wheel, group.Rotation, kind)));

        WheelCapability WheelCapabilityFor(ChannelRecord channel) => WheelCapabilityOf(channel, null, WheelSlotKind.Effect);

        ChannelRecord? zoom = FindChannel(ChannelType.FocusZoom);
        ZoomCapability? zoomCapability = null;
        if (zoom is not null)
        {
            // A span declared by the presets' physical values wins; otherwise the kind's default
            // narrowest and widest angles are used and declared is false.
            var (narrow, wide, declared) = PhysicalSpan(zoom, FixtureRangeDefaults.NarrowestBeamDegreesOf(kind),
                FixtureRangeDefaults.WidestBeamDegreesOf(kind));

            // Only a fallback span is flipped, and only when the preset names show the channel
            // running wide first; a declared span keeps its own order.
            if (!declared && ZoomDirection.RunsWideFirst(PresetsOf(zoom).Select(p => p.Name)))
                (narrow, wide) = (wide, narrow);
            zoomCapability = new ZoomCapability(ChannelRefOf(zoom), narrow, wide);
        }
        // Level modes select LevelOf behaviour: 1 gives iris levels, 2 gives frost levels, and 0
        // gives none for prism.
        var iris = FunctionOf(FindChannel(ChannelType.Iris), 1);
        var prism = FunctionOf(FindChannel(ChannelType.Prism), 0);
        var frost = FunctionOf(FindChannel(ChannelType.Frost), 2);
        var effectWheels = wheelCandidates.Where(c => Function(c) == ChannelType.EffectWheel)
            .Select(WheelCapabilityFor).ToImmutableArray();
        // Both gobo wheel types are merged and sorted by the wheel channel's offset, so the array
        // order follows the DMX layout.
        var gobo = WheelsOf(ChannelType.GoboWheel, WheelSlotKind.Gobo).Concat(WheelsOf(ChannelType.GoboWheel_2, WheelSlotKind.Gobo))
            .OrderBy(g => g.Offset).Select(g => g.Wheel).ToImmutableArray();
        // Only the first colour wheel is kept.
        var colourWheel = WheelsOf(ChannelType.ColourWheel, WheelSlotKind.Colour).Select(g => g.Wheel).FirstOrDefault();
        var animation = FindChannel(ChannelType.PrismRotation);
        ChannelRef? animationCapability = animation is null ? null : ChannelRefOf(animation);

        // When no beam feature is found, the shared None value is returned instead of an empty
        // instance.
        if (zoomCapability is null && iris is null && prism is null && frost is null && effectWheels.IsEmpty &&
            gobo.IsEmpty && colourWheel is null && animationCapability is null)
            return BeamCapabilities.None;
        return new BeamCapabilities(zoomCapability, iris, prism, frost, effectWheels, gobo,
            colourWheel, animationCapability);
    }

    private static ImmutableArray<FunctionRange> Ranges(ChannelRecord channel, ImmutableArray<ChannelPreset>? slots, int levelMode)
    {
        var presets = PresetsOf(channel);
        // If any preset is an iris pulse, LevelOf gives full levels to pulse presets and zero to
        // the rest, instead of levels taken from DMX values.
        var ramped = presets.Any(p => p.Category == ChannelFunctionCategory.IrisPulse);
        var built = ImmutableArray.CreateBuilder<FunctionRange>(presets.Count);
        foreach (var p in presets)
        {
            var slot = slots is { } s ? WheelSlots.SlotOf(p, s) : null;
            built.Add(new FunctionRange(p.MinValue, p.MaxValue, p.Category, slot, p.PhysicalFrom, p.PhysicalTo,
                SpeedOf(p, presets),
                LevelOf(p, levelMode, ramped)));
        }
        // MoveToImmutable requires the builder to be exactly full; capacity equals presets.Count
        // and one range is added per preset.
        return built.MoveToImmutable();
    }

    /// <summary>
    /// In mode 1 without pulses, the level follows the DMX bounds, so preset 0..127 gives 0..0.498.
    /// Frost off gives 0, a ramp gives 0→1 or 1→0 depending on its name, and other frost presets
    /// give 1. Mode 0 gives null.
    /// </summary>
    private static RangeLevel? LevelOf(ChannelPreset preset, int levelMode, bool ramped) => levelMode switch
    {
        1 when !ramped => new RangeLevel(preset.MinValue / 255f, preset.MaxValue / 255f),
        1 => preset.Category == ChannelFunctionCategory.IrisPulse
            ? new RangeLevel(0f, 1f)
            : new RangeLevel(0f, 0f),
        2 => (preset.Category switch
        {
            ChannelFunctionCategory.FrostOff => new RangeLevel(0f, 0f),

            ChannelFunctionCategory.FrostRampUp => RALBENOR.Utils.ChannelFunctionCategorizer.FrostRampRunsToOff(preset.Name)
                ? new RangeLevel(1f, 0f)
                : new RangeLevel(0f, 1f),
            _ => new RangeLevel(1f, 1f),
        }),
        _ => null,
    };

    private static RangeSpeed? SpeedOf(ChannelPreset preset, IReadOnlyList<ChannelPreset> presets)
    {
        // Stop categories give zero speed, and shakes use their physical values or fall back to
        // 1..96.
        if (FunctionCategories.Stops(preset.Category))
            return new RangeSpeed(0f, 0f);
        if (FunctionCategories.Shakes(preset.Category))
            return preset is { PhysicalFrom: { } a, PhysicalTo: { } b } ? new RangeSpeed(a, b) : new RangeSpeed(1f, 96);
        IReadOnlyList<ChannelFunctionCategory>? turnsGroup = FunctionCategories.TurnGroupOf(preset.Category);
        if (turnsGroup is null) return null;

        // Declared physical speeds are negated and divided by 8, so 16..40 becomes -2..-5.
        if (preset is { PhysicalFrom: { } f, PhysicalTo: { } t })
            return new RangeSpeed(-f / 8, -t / 8);

        // A preset is given the counter-clockwise range and sign -1 only when it fits inside that
        // range and not inside the clockwise one.
        var clockwise = DirectionalSpeedRange.GetDirectionalSpeedRange(presets, turnsGroup, true);
        var mirrored = DirectionalSpeedRange.GetDirectionalSpeedRange(presets, turnsGroup, false);
        (SpeedRange span, float sign) = !Covers(clockwise, preset) && Covers(mirrored, preset)
            ? (mirrored, -1f)
            : (clockwise, 1f);

        return new RangeSpeed(Map(preset.MinValue), Map(preset.MaxValue));

        float Map(int value)
        {
            // The percent is clamped to 0..1, mapped to a level of 0.1..1.9 and scaled by 4, so
            // 50% gives level 1.0 and speed 4.0 times the sign.
            var pct = (float)Math.Clamp(span.ToPercent(value) / 100.0, 0.0, 1.0);
            var level = 0.1f + 1.8f * pct;
            return sign * 4.0f * level;
        }
    }

    private static readonly Regex ColourCode = new(@"^#?[0-9A-Fa-f]{6}$",
        RegexOptions.Compiled);
}
