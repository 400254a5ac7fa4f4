using RALBENOR.Data.Fixtures;
using System.Collections.Immutable;

namespace RALBENOR.Data.Palettes;

/// <summary>Enumerates the channels one attribute category covers, pairing fine members with coarse.</summary>
internal static class LevelChannels
{
    /// <summary>Walks the record's channels in offset order, yielding one entry per coarse channel of the category.</summary>
    public static IEnumerable<LevelChannel> Enumerate(
        Fixtures.FixtureRecord fixture,
        Fixtures.AttributeCategory family
    )
    {
        ImmutableArray<Fixtures.ChannelRecord> channels = fixture.Channels;
        Dictionary<Fixtures.ChannelType, int> ordinals = [];
        // Offset order makes the ordinal follow the patch layout, so the second dimmer by offset
        // is always ordinal 1 whatever its place in the array.
        foreach (int index in Enumerable.Range(0, channels.Length).OrderBy(i => channels[i].Offset))
        {
            Fixtures.ChannelRecord channel = channels[index];
            // Fine members are skipped here and reached through their coarse partner, so a 16-bit
            // pair yields one entry, not two.
            if (Fixtures.SixteenBitHelper.IsFine(channel))
            {
                continue;
            }
            // Keying by the coarse variant lets a fine-typed function and its coarse type share
            // one ordinal counter.
            Fixtures.ChannelType type = channel.Metadata.Function.CoarseVariant();
            if (Fixtures.ChannelKinds.PaletteFamily(type) != family)
            {
                continue;
            }
            // Ordinals count per type from zero, so two dimmers become (Dimmer, 0) and (Dimmer, 1)
            // while a single blanking stays (Blanking, 0).
            int ordinal = ordinals.GetValueOrDefault(type);
            ordinals[type] = ordinal + 1;
            // A negative index means no fine partner, and the channel is then read and written as
            // 8-bit.
            int fineIndex = Fixtures.SixteenBitHelper.FinePartnerOf(channels, index);
            yield return new LevelChannel(
                new Models.State.Palettes.PaletteChannel(type, ordinal),
                channel,
                fineIndex < 0 ? null : channels[fineIndex]
            );
        }
    }

    /// <summary>Writes a channel into the output (see <see cref="Write"/>).</summary>
    public static void Send(this IDictionary<Guid, byte> target, LevelChannel channel, double value) => Write(target, channel, value);

    /// <summary>Reads a channel as a normalised value, combining an 8- or 16-bit pair.</summary>
    public static double Read(
        LevelChannel channel,
        Func<Guid, byte> dmxOf
    )
    {
        Fixtures.ChannelRecord? fine = channel.Fine;
        if (fine == null)
        {
            return dmxOf(channel.Coarse.Id) / 255.0;
        }
        // A 16-bit pair spans 0 to 65535, so a coarse byte of 128 with fine 0 gives 32768 / 65535,
        // about 0.5.
        return Fixtures.SixteenBitHelper.Combine(dmxOf(fine.Id), dmxOf(channel.Coarse.Id)) / 65535.0;
    }

    /// <summary>Writes a channel, splitting a 16-bit pair across its coarse and fine members.</summary>
    public static void Write(
        IDictionary<Guid, byte> target,
        LevelChannel channel,
        double value
    )
    {
        // Clamping first keeps the scaled value inside 0 to 65535 so the split always fits two
        // bytes.
        value = Math.Clamp(value, 0.0, 1.0);
        Fixtures.ChannelRecord? fine = channel.Fine;
        if (fine != null)
        {
            var (fineValue, coarseValue) = Fixtures.SixteenBitHelper.Separate(value * 65535.0);
            target[channel.Coarse.Id] = (byte)coarseValue;
            target[fine.Id] = (byte)fineValue;
        }
        else
        {
            target[channel.Coarse.Id] = LevelChannels.ToByte(value);
        }
    }

    /// <summary>Encodes a normalised value as an 8-bit byte, rounding away from zero.</summary>
    public static byte ToByte(double value)
    {
        // Midpoints round up, so 0.5 gives 127.5 and becomes 128, not the 127 banker's rounding
        // would give.
        return (byte)Math.Round(Math.Clamp(value, 0.0, 1.0) * 255.0, MidpointRounding.AwayFromZero);
    }

    /// <summary>Captures whichever of a family's channels the filter keeps, keyed by ordinal.</summary>
    public static Models.State.Palettes.PaletteValue? CaptureFamily(
        Fixtures.FixtureRecord fixture,
        Fixtures.AttributeCategory family,
        Func<Fixtures.ChannelType, bool> filter,
        Func<Guid, byte> dmxOf
    )
    {
        var builder = ImmutableDictionary.CreateBuilder<Models.State.Palettes.PaletteChannel, double>();
        foreach (LevelChannel item in LevelChannels.Enumerate(fixture, family))
        {
            if (filter(item.Type))
            {
                builder[item.Key] = LevelChannels.Read(item, dmxOf);
            }
        }
        // Null rather than an empty value tells callers the fixture has nothing of this family to
        // store.
        if (builder.Count == 0)
        {
            return null;
        }
        return new Models.State.Palettes.PaletteValue
        {
            Channels = builder.ToImmutable()
        };
    }

    /// <summary>Applies every channel a value holds to the record, leaving the rest untouched.</summary>
    public static void ApplyFamily(
        Models.State.Palettes.PaletteValue value,
        Fixtures.FixtureRecord fixture,
        Fixtures.AttributeCategory family,
        Func<Fixtures.ChannelType, bool> filter,
        IDictionary<Guid, byte> target
    )
    {
        foreach (LevelChannel item in LevelChannels.Enumerate(fixture, family))
        {
            // Channels the value lacks are left out of the target, so the fixture keeps whatever
            // it had there.
            if (filter(item.Type) && value.Channels.TryGetValue(item.Key, out var level))
            {
                LevelChannels.Write(target, item, level);
            }
        }
    }
}
