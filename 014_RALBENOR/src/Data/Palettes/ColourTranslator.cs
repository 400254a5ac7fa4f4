/*
 * Translates a fixture's colour channels to and from a stored palette value. Capture reads live
 * DMX through the supplied lookup and reduces whichever mixing system the fixture has (RGB with
 * extra emitters, CMY with wheels, or wheels alone) to a unit-maximum colour plus the emitter and
 * pass-through levels it stores. Apply first decides whether stored emitter levels can be sent as
 * they are or must be charted into a colour. It then tries RGB mixing, CMY flags and finally the
 * nearest wheel slot, in that order. Pass-through channels are copied both ways, and shared
 * helpers read wheel slot colours from channel metadata.
 */
using RALBENOR.Data.ColorScience;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Fixtures.Wheels;
using RALBENOR.Data.Models.State.Palettes;
using System.Collections.Immutable;
using System.Globalization;
using ChannelInstance = RALBENOR.Data.Palettes.LevelChannel;

namespace RALBENOR.Data.Palettes;

/// <summary>
/// Captures and applies colour across every <see cref="AttributeCategory.Colour"/> channel: additive RGB mixing, CMY mixing and the colour wheel.
/// The intent is the displayed colour, normalised to unit maximum, so it can be carried to a fixture that produces colour another way.
/// </summary>
public sealed class ColourTranslator : IPaletteFamilyTranslator
{
    public AttributeCategory Family => AttributeCategory.Colour;

    public bool CanShare => true;

    public PaletteValue? Capture(FixtureRecord fixture, Func<Guid, byte> dmxOf)
    {
        // Channels of every occurrence are listed here; only the mixing lookup built below is
        // limited to the first occurrence of each type.
        var channels = LevelChannels.Enumerate(fixture, AttributeCategory.Colour).ToList();
        if (channels.Count == 0)
            return null;

        var byType = ByType(channels);
        RgbIntent? colour = null;
        var values = ImmutableDictionary.CreateBuilder<PaletteChannel, double>();

        if (HasRgb(byType))
        {
            // The divisor includes emitters, so stored levels stay relative to the brightest
            // source: with red 0.5, green 0.25, blue 0 and amber 0.25, the max is 0.5, the colour
            // becomes (1, 0.5, 0) and amber is stored as 0.5.
            var max = MixMaximum(channels, dmxOf);
            // A fixture with every mixing channel dark captures as Off rather than as no colour.
            if (max > 0)
            {
                // The colour is normalised over red, green and blue only; if those three are dark
                // while an emitter is lit, Unit returns null and only the emitter levels are kept.
                colour = Unit(byType[ChannelType.Red].Level(dmxOf), byType[ChannelType.Green].Level(dmxOf), byType[ChannelType.Blue].Level(dmxOf));
                foreach (var c in channels.Where(c => IsEmitter(c.Type)))
                    Store(values, c.Key, c.Level(dmxOf) / max);
            }
            else
                colour = RgbIntent.Off;
        }
        else if (HasCmy(byType))
        {
            // Each flag's level becomes the share of red, green or blue it lets through, so full
            // cyan leaves zero red.
            var cyan = 1 - byType[ChannelType.Cyan].Level(dmxOf);
            var magenta = 1 - byType[ChannelType.Magenta].Level(dmxOf);
            var yellow = 1 - byType[ChannelType.Yellow].Level(dmxOf);

            // Each wheel sitting on a plain-colour slot filters the flag mix further; open or
            // unmatched positions are skipped.
            foreach (var c in channels.Where(c => c.Type == ChannelType.ColorWheel))
            {
                if (ResolveCell(c, dmxOf) is not { } cell)
                    continue;
                cyan *= cell.R;
                magenta *= cell.G;
                yellow *= cell.B;
            }

            // Unit returns null when every component is zero, leaving the colour absent.
            colour = Unit(cyan, magenta, yellow);
        }
        else
        {
            // With no mixing system, stacked wheels multiply together: a (1, 1, 0) slot over a (1,
            // 0, 1) slot gives (1, 0, 0).
            RgbIntent? white = null;
            foreach (var c in channels.Where(c => c.Type == ChannelType.ColorWheel))
            {
                if (ResolveCell(c, dmxOf) is not { } cell)
                    continue;

                white = white is { } w ? new(w.R * cell.R, w.G * cell.G, w.B * cell.B) : cell;
            }

            if (white is { } mixed)
                colour = Unit(mixed.R, mixed.G, mixed.B);
        }

        // Pass-through levels are stored unscaled, whichever branch ran above.
        foreach (var c in channels.Where(c => IsPassThrough(c.Type)))
            Store(values, c.Key, c.Level(dmxOf));

        // A capture with neither a colour nor any stored level yields null.
        return colour != null || values.Count != 0
            ? new PaletteValue { Colour = colour, Channels = values.ToImmutable() }
            : null;
    }

    public PaletteValue? SharedOf(IReadOnlyList<PaletteValue> captured) => Shared.JointOf(captured);

    public IReadOnlyDictionary<Guid, byte>? Apply(PaletteValue value, FixtureRecord fixture, out ApplyQuality quality)
    {
        // Quality stays Exact unless a wheel slot stands in for the colour.
        quality = ApplyQuality.Exact;
        if (value.Colour == null && value.Channels.Count == 0)
            return null;

        // The RGB check below covers every occurrence, unlike Capture's first-occurrence lookup.
        var channels = LevelChannels.Enumerate(fixture, AttributeCategory.Colour).ToList();
        var types = channels.Select(c => c.Type).ToHashSet();
        var hasRgb = types.Contains(ChannelType.Red) && types.Contains(ChannelType.Green) && types.Contains(ChannelType.Blue);
        var output = new Dictionary<Guid, byte>();
        var colourApplied = false;
        var colour = value.Colour;

        if (colour == null)
        {
            // With no stored colour, the emitter levels are the intent; they are sent as they are
            // only when the fixture has RGB and every emitter type they use.
            var source = ColourSource(value);
            if (source is { Count: > 0 })
            {
                var directMix = hasRgb && source.IsSubsetOf(types);
                if (!directMix)
                {
                    // Otherwise the emitters are folded into one colour; if they give no light,
                    // nothing is applied.
                    colour = Chart(value);
                    if (colour == null)
                        return null;
                }
            }
        }

        if (hasRgb && (colour != null || ColourSource(value) is { Count: > 0 }))
        {
            // When emitter levels are sent directly, the mixer receives black and the emitters
            // carry the light themselves.
            var rgb = colour ?? new RgbIntent(0, 0, 0);
            // The mix is read back by channel type, so every occurrence of red, green or blue
            // receives the same level.
            var coverage = new SmartColorMixer(types.Select(LedPrimary.FromChannelType).OfType<LedPrimary>())
                .CalculateMix(rgb.R, rgb.G, rgb.B, ColorMixMode.MaxCri);
            // Emitters get zero when their levels were charted into the colour, so that light is
            // not added twice; otherwise each takes its stored level, or zero if none. CMY flags
            // are cleared so they do not filter the mix.
            foreach (var c in channels)
            {
                if (IsRgbMix(c.Type))
                    output.Send(c, coverage[c.Type]);
                else if (IsEmitter(c.Type))
                    output.Send(c, value.Colour == null && colour != null ? 0 : value.Channels.GetValueOrDefault(c.Key));
                else if (IsCmyMix(c.Type))
                    output.Send(c, 0);
            }

            colourApplied = true;
        }
        else if (colour is { } rgb && !rgb.IsOff && types.Contains(ChannelType.Cyan) && types.Contains(ChannelType.Magenta) && types.Contains(ChannelType.Yellow))
        {
            // Wheels are parked on their white slot so that only the flags shape the colour.
            var (c, m, y) = CieColorConverter.RgbToCmy(rgb.R, rgb.G, rgb.B);
            foreach (var channel in channels)
                switch (channel.Type)
                {
                    case ChannelType.Cyan:
                        output.Send(channel, c);
                        break;
                    case ChannelType.Magenta:
                        output.Send(channel, m);
                        break;
                    case ChannelType.Yellow:
                        output.Send(channel, y);
                        break;
                    case ChannelType.ColorWheel:
                        WhiteParked(output, channel);
                        break;
                }

            colourApplied = true;
        }
        else if (colour is { } wanted && !wanted.IsOff && types.Contains(ChannelType.ColorWheel))
        {
            var wheels = channels.Where(c => c.Type == ChannelType.ColorWheel).ToList();
            // Every plain-colour slot on every wheel is scored by DeltaE against the wanted
            // colour; the closest wins, and ties keep the first slot found.
            var best = wheels
                .SelectMany(wheel => PresetsWithColour(wheel)
                    .Select(match => (Channel: wheel, Preset: match.Preset, Distance: ColorDistance.DeltaE(wanted, match.Colour))))
                .OrderBy(match => match.Distance)
                .FirstOrDefault();
            // FirstOrDefault yields a default tuple with a null preset when no wheel has a
            // plain-colour slot.
            if (best.Preset != null)
            {
                // The chosen wheel goes to the middle of its slot's DMX range scaled into a 0–1
                // level; the other wheels are parked on white.
                foreach (var channel in wheels)
                    if (channel == best.Channel)
                        output.Send(channel, best.Preset.MidpointValue / ByteRange);
                    else
                        WhiteParked(output, channel);

                // Quality records the chosen slot's label instead of Exact.
                quality = new(Label(best.Preset));
                colourApplied = true;
            }
        }

        // A specific shade was wanted but the fixture could not express it at all, so the whole colour is skipped rather than half-applied.
        if (colour is not null && !colourApplied)
        {
            quality = ApplyQuality.Exact;
            return null;
        }

        // Pass-through channels are always written, with zero when the value stores nothing for
        // that channel.
        foreach (var c in channels)
            if (IsPassThrough(c.Type))
                output.Send(c, value.Channels.GetValueOrDefault(c.Key));

        return output.Count != 0 ? output : null;
    }

    /// <summary>Live level of the brightest additive emitter among the fixture's colour channels; 0 when none is lit.</summary>
    internal static double WheelLevel(FixtureRecord fixture, Func<Guid, byte> dmxOf) => MixMaximum(LevelChannels.Enumerate(fixture, AttributeCategory.Colour), dmxOf);

    // The brightest level among the red, green, blue and extra emitter channels.
    private static double MixMaximum(IEnumerable<ChannelInstance> channels, Func<Guid, byte> dmxOf)
    {
        // Starting at zero makes a fixture with no mixing channels report 0.
        var peak = 0.0;
        foreach (var channel in channels)
            if (IsRgbMix(channel.Type) || IsEmitter(channel.Type))
                peak = Math.Max(peak, channel.Level(dmxOf));
        return peak;
    }

    /// <summary>
    /// Keeps one first-occurrence channel per type; ToDictionary throws if two such channels share
    /// a type.
    /// </summary>
    private static IReadOnlyDictionary<ChannelType, ChannelInstance> ByType(IEnumerable<ChannelInstance> channels) => channels.Where(c => c.Key.Occurrence == 0).ToDictionary(c => c.Type);

    private static bool HasRgb(IReadOnlyDictionary<ChannelType, ChannelInstance> byType) =>
        byType.ContainsKey(ChannelType.Red) && byType.ContainsKey(ChannelType.Green) && byType.ContainsKey(ChannelType.Blue);

    private static bool HasCmy(IReadOnlyDictionary<ChannelType, ChannelInstance> byType) => byType.ContainsKey(ChannelType.Cyan) && byType.ContainsKey(ChannelType.Magenta) && byType.ContainsKey(ChannelType.Yellow);

    private static bool IsRgbMix(ChannelType type) => type is ChannelType.Red or ChannelType.Green or ChannelType.Blue;

    private static bool IsCmyMix(ChannelType type) => type is ChannelType.Cyan or ChannelType.Magenta or ChannelType.Yellow;

    /// <summary>
    /// Falls back to the hex string, then to an empty string.
    /// </summary>
    private static string Label(ChannelPreset preset) => !string.IsNullOrWhiteSpace(preset.Name) ? preset.Name.Trim() : preset.ColorHex ?? string.Empty;

    // Additive emitters beyond red, green and blue.
    private static bool IsEmitter(ChannelType type) => type is ChannelType.White or ChannelType.Amber or ChannelType.UV or ChannelType.Mint or ChannelType.DeepRed or ChannelType.Indigo;

    // The emitter types a stored value actually drives.
    private static HashSet<ChannelType>? ColourSource(PaletteValue value) => value.Channels
        .Where(v => IsEmitter(v.Key.Type) && v.Value > ValueEpsilon)
        .Select(v => v.Key.Type)
        .ToHashSet();

    // The colour the stored emitter levels add up to, relative to the white emitter; absent when they give no light.
    private static RgbIntent? Chart(PaletteValue value)
    {
        var x = 0.0;
        var y = 0.0;
        var z = 0.0;
        // Each visible emitter adds its primary's XYZ scaled by its level; emitters whose primary
        // is not visible add nothing.
        foreach (var (channel, level) in value.Channels)
            if (IsEmitter(channel.Type) && LedPrimary.FromChannelType(channel.Type) is { IsVisible: true } led)
            {
                x += led.X * level;
                y += led.Y * level;
                z += led.Z * level;
            }

        var (r, g, b) = CieColorConverter.XyzToRgb(x, y, z);
        // Dividing by the white emitter's own converted RGB makes each component relative to that
        // white; negative results are clamped to zero before normalising.
        var white = CieColorConverter.XyzToRgb(LedPrimary.White.X, LedPrimary.White.Y, LedPrimary.White.Z);
        return Unit(Math.Max(0, r / white.Item1), Math.Max(0, g / white.Item2), Math.Max(0, b / white.Item3));
    }

    // Colour channels that are copied as they stand rather than mixed.
    private static bool IsPassThrough(ChannelType type) => type is ChannelType.ColorTemperature or ChannelType.Tint or ChannelType.Hue or ChannelType.Saturation or ChannelType.ColorCorrection;

    // Only a channel that moved from neutral is stored, so a broad colour cannot impose a drive on a channel that never carried it.
    private static void Store(ImmutableDictionary<PaletteChannel, double>.Builder values, PaletteChannel key, double level)
    {
        // Levels above 1 are capped at 1.
        if (level > ValueEpsilon)
            values[key] = Math.Min(level, 1);
    }

    private static RgbIntent? Unit(double r, double g, double b)
    {
        // Scales the largest component to 1, so (0.4, 0.2, 0) becomes (1, 0.5, 0); null when the
        // largest is zero or below.
        var max = Math.Max(r, Math.Max(g, b));
        return max <= 0 ? null : new RgbIntent(r / max, g / max, b / max);
    }

    // Levels at or below half a 16-bit step are treated as zero.
    private const double ValueEpsilon = 0.5 / ushort.MaxValue;

    /// <summary>
    /// Converts 0–255 DMX positions into 0–1 levels.
    /// </summary>
    private const double ByteRange = 255;

    private static RgbIntent? ResolveCell(ChannelInstance channel, Func<Guid, byte> dmxOf)
    {
        // Reads the raw DMX byte and returns the first slot whose range contains it and carries a
        // plain colour, normalised to unit maximum.
        var value = dmxOf(channel.Definition.Id);
        foreach (var preset in Presets(channel))
            if (value >= preset.MinValue && value <= preset.MaxValue && ColourOf(preset) is { } colour)
                return Unit(colour.R, colour.G, colour.B);

        return null;
    }

    // Every colour slot of the channel's wheel that carries a plain colour, with that colour.
    private static IEnumerable<(ChannelPreset Preset, RgbIntent Colour)> PresetsWithColour(ChannelInstance channel)
    {
        // Slots without a readable plain colour are dropped.
        foreach (var preset in WheelSlots.SlotPresets(Presets(channel), WheelSlotKind.Colour))
            if (ColourOf(preset) is { } colour)
                yield return (preset, colour);
    }

    private static void WhiteParked(IDictionary<Guid, byte> output, ChannelInstance channel)
    {
        // Only a slot that is exactly #FFFFFF counts; with none, the wheel is left out of the
        // output.
        foreach (var (preset, colour) in PresetsWithColour(channel))
            if (colour == new RgbIntent(1, 1, 1))
            {
                output.Send(channel, preset.MidpointValue / ByteRange);
                return;
            }
    }

    /// <summary>
    /// Empty when the channel has no enriched metadata.
    /// </summary>
    private static IReadOnlyList<ChannelPreset> Presets(ChannelInstance channel) => channel.Definition.EnrichedMetadata?.Presets ?? [];

    private static RgbIntent? ColourOf(ChannelPreset preset)
    {
        // Split slots and slots with a second colour give no single colour.
        if (preset.SecondaryColorHex != null || preset.Category == ChannelFunctionCategory.ColorSplit)
            return null;

        // Surrounding spaces and a leading # are allowed; a null hex gives an empty span and fails
        // the length check.
        var hex = preset.ColorHex.AsSpan().Trim().TrimStart('#');
        if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            return null;

        // Each byte is scaled by 255: "#FF8000" gives (1, about 0.502, 0).
        return new RgbIntent(((rgb >> 16) & 0xFF) / ByteRange, ((rgb >> 8) & 0xFF) / ByteRange, (rgb & 0xFF) / ByteRange);
    }
}
