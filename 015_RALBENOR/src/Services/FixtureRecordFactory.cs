/*
 * Builds canonical FixtureRecord values from two inputs. The first is an LED strip config,
 * expanded into one record per pixel plus one group. The second is legacy fixture UI state, whose
 * absolute DMX address and addressed faders become universe, start channel and channel records,
 * and whose source kind is picked from lookups. EnrichChannelsFromGdtf is a separate later pass
 * that attaches GDTF metadata to channels already built. MapChannelFunction turns fader names into
 * channel types when no explicit type is stored.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Fixtures.Gdtf;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Services;

/// <summary>
/// Converts LED strips and legacy runtime <see cref="FixtureGroupState"/> entities
/// into <see cref="FixtureRecord"/> instances.
/// </summary>
public static class FixtureRecordFactory
{
    // ── LED strip factory ────────────────────────────────────────────────

    /// <summary>
    /// Creates a complete fixture record set for an LED addressable strip,
    /// including a <see cref="FixtureGroupRecord"/> wrapping all pixels.
    /// </summary>
    public static (ImmutableArray<FixtureRecord> Fixtures, ImmutableArray<FixtureGroupRecord> Groups) CreateLedStrip(
        LedStripConfig config)
    {
        // The channel order follows the configured color order. Orders with no explicit arm fall
        // back to RGB.
        var colorChannels = CreateColorChannelMetadata(config.ColorOrder);
        var channelsPerPixel = colorChannels.Length;
        // 16-bit output uses a coarse and a fine channel per color, so RGB gives 6 channels per
        // pixel instead of 3.
        if (config.Is16Bit)
        {
            channelsPerPixel *= 2;
        }

        var fixtures = ImmutableArray.CreateBuilder<FixtureRecord>(config.PixelCount);
        var fixtureIds = ImmutableArray.CreateBuilder<Guid>(config.PixelCount);

        // Kept as an int so the running sum can grow past the universe size before the boundary
        // check resets it.
        var currentChannel = (int)config.StartChannel;
        var currentUniverse = config.StartUniverse;

        for (var i = 0; i < config.PixelCount; i++)
        {
            // Handle universe boundary crossing
            if (currentChannel + channelsPerPixel - 1 > AppConstraints.UniverseSize)
            {
                // A pixel never straddles universes. For example, a 6-channel pixel starting at
                // UniverseSize − 3 would end at UniverseSize + 2, so the whole pixel moves to the
                // start of the next universe.
                currentUniverse++;
                currentChannel = 1; // DMX channels are 1-based
            }

            // Channel offsets are relative to the pixel start, and each pixel gets fresh channel
            // IDs.
            var channels = CreateChannelRecords(colorChannels, (ushort)currentChannel, config.Is16Bit);
            var fixtureId = Guid.NewGuid();

            // Every pixel carries config.GroupId as both GroupId and LedStripId, linking it to the
            // single group built below. Pixel names are 1-based.
            var fixtureRecord = new FixtureRecord
            {
                Id = fixtureId,
                Name = $"{config.GroupName} #{i + 1}",
                GroupId = config.GroupId,
                Universe = currentUniverse,
                StartChannel = (ushort)currentChannel,
                ChannelCount = (ushort)channelsPerPixel,
                Channels = channels,
                Source = FixtureSource.LedStrip,
                LedStripId = config.GroupId,
            };

            fixtures.Add(fixtureRecord);
            fixtureIds.Add(fixtureId);

            // Advances past this pixel's channels plus ChannelGap. For RGB with a gap of 0
            // starting at 1, pixels start at 1, 4, 7, and so on.
            currentChannel += channelsPerPixel + config.ChannelGap;
        }

        // FixtureIds are listed in pixel order, and the group's Id is the same GroupId stamped on
        // each pixel.
        var group = new FixtureGroupRecord
        {
            Id = config.GroupId,
            Name = config.GroupName,
            FixtureIds = fixtureIds.ToImmutable(),
            AutoDeleteWhenEmpty = config.AutoDeleteGroup,
        };

        return (fixtures.ToImmutable(), ImmutableArray.Create(group));
    }

    // ── Legacy FixtureGroupState bridge ──────────────────────────────────

    /// <summary>
    /// Converts a legacy UI-state <see cref="FixtureGroupState"/> into a
    /// canonical <see cref="FixtureRecord"/>. Preserves the existing GUID.
    /// </summary>
    public static FixtureRecord CreateFromState(
        FixtureGroupState state,
        int baseFaderIndex,
        IGdtfFixtureLookup? gdtfLookup = null,
        IFixtureLibrary? recoveryLibrary = null)
    {
        // Parse DMX address → Universe:StartChannel (both 1-based)
        ushort universe = 1;
        // Universe 1 and channel 1 remain the defaults when the address is missing or not
        // positive.
        ushort startChannel = 1;
        var addr = state.DmxAddress;
        if (addr is not null && addr.Start > 0)
        {
            // Maps an absolute 1-based address onto a universe and channel. Start = UniverseSize
            // gives universe 1 at channel UniverseSize, while Start = UniverseSize + 1 gives
            // universe 2 at channel 1.
            universe = (ushort)(((addr.Start - 1) / AppConstraints.UniverseSize) + 1);
            startChannel = (ushort)(((addr.Start - 1) % AppConstraints.UniverseSize) + 1);
        }

        // Build channel records from faders (exclude unaddressed faders)
        var addressedFaders = new ImmutableListWithValueSemantics<FixtureFaderState>(state.Faders
            .Where(f => f.DmxAddress >= 0)
            .ToImmutableList());

        // Only faders with DmxAddress >= 0 count, so unaddressed faders add no channels.
        var channelCount = (ushort)addressedFaders.Count;
        var channels = CreateChannelRecordsFromFaders(addressedFaders);

        // Determine source: explicit GDTF from ID, imported library fixture, LED strip, or generic.
        FixtureSource source;
        // These start from the state and are replaced only when a library identity is recovered
        // below.
        var databaseId = state.DatabaseId;
        var mode = state.Mode;
        // Source precedence is: a GDTF lookup hit, then any non-empty DatabaseId, then all-color
        // channels, then a recovered library identity, and Manual otherwise.
        if (gdtfLookup is not null
            && state.DatabaseId != Guid.Empty
            && gdtfLookup.Contains(state.DatabaseId))
        {
            source = FixtureSource.Gdtf;
        }
        else if (state.DatabaseId != Guid.Empty)
        {
            source = FixtureSource.Database;
        }
        else if (channels.All(c => c.Metadata.IsColorChannel))
        {
            // All returns true for an empty array, so a fixture with no addressed faders and no
            // DatabaseId also lands here.
            source = FixtureSource.LedStrip;
        }
        else
        {
            // Try to recover the library identity by manufacturer,
            // fixture name and channel count.
            LibraryIdentity? recovered = null;
            // Recovery runs only with a library, both names, and at least one addressed channel.
            if (recoveryLibrary is not null
                && !string.IsNullOrEmpty(state.Manufacturer)
                && !string.IsNullOrEmpty(state.FixtureName)
                && channelCount > 0)
            {
                recovered = recoveryLibrary.TryRecoverIdentity(
                    state.Manufacturer, state.FixtureName, channelCount);
            }

            if (recovered is not null)
            {
                source = FixtureSource.Database;
                // A recovered identity supplies both the library ID and mode, so the fixture is
                // treated like a database fixture.
                databaseId = recovered.LibraryId;
                mode = recovered.Mode;
            }
            else
            {
                source = FixtureSource.Manual;
            }
        }

        // Id reuses state.Guid, so the record keeps the state's identity.
        return new FixtureRecord
        {
            Id = state.Guid,
            Name = state.FixtureName,
            Manufacturer = state.Manufacturer,
            Universe = universe,
            StartChannel = startChannel,
            ChannelCount = channelCount,
            Channels = channels,
            Source = source,
            DatabaseId = databaseId,
            Mode = mode,
            Color = state.Color,
            IsFavourite = state.IsFavourite,
            BaseFaderIndex = baseFaderIndex,
            LedStripId = state.LedStripId,
        };
    }

    // ── GDTF enrichment ──────────────────────────────────────────────────

    /// <summary>
    /// Re-reads <see cref="ChannelMetadata"/> from a GDTF fixture profile and
    /// attaches it to each existing channel. The record is returned unchanged
    /// when the profile's channel count does not match.
    /// </summary>
    public static FixtureRecord EnrichChannelsFromGdtf(
        FixtureRecord record,
        IGdtfFixtureLookup? gdtfLookup)
    {
        // Only GDTF-sourced records with a non-empty ID are enriched. Any other record comes back
        // as the same instance.
        if (gdtfLookup is null || record.Source != FixtureSource.Gdtf || record.DatabaseId == Guid.Empty)
        {
            return record;
        }

        // A null mode is looked up as an empty string.
        var gdtfChannels = gdtfLookup.GetMetadataForMode(record.DatabaseId, record.Mode ?? string.Empty);
        // Metadata is paired with channels by index, so the counts must match exactly or nothing
        // is changed.
        if (gdtfChannels is null || gdtfChannels.Count != record.Channels.Length)
        {
            return record;
        }

        var builder = ImmutableArray.CreateBuilder<ChannelRecord>(record.Channels.Length);
        for (var i = 0; i < record.Channels.Length; i++)
        {
            // Each channel is copied with only EnrichedMetadata replaced. Id, Offset and Metadata
            // are kept.
            builder.Add(record.Channels[i] with
            {
                EnrichedMetadata = gdtfChannels[i],
            });
        }

        return record with { Channels = builder.ToImmutable() };
    }

    // ── Channel function mapping ─────────────────────────────────────────

    internal static ChannelType MapChannelFunction(string? trimmedName)
    {
        // Null or empty input yields Unknown. A whitespace-only name trims to empty and reaches
        // the default arm, which also yields Unknown.
        if (string.IsNullOrEmpty(trimmedName))
        {
            return ChannelType.Unknown;
        }

        // Trimming and lowercasing let "  Red Fine " match "red fine". Inner spacing must still
        // match exactly, so "red  fine" yields Unknown.
        var name = trimmedName.Trim().ToLowerInvariant();

        // Some aliases share a type. "shutter", "shutter/strobe" and "strobe" all give Strobe, and
        // "color", "colour" and "color wheel" all give ColorWheel.
        return name switch
        {
            "red" => ChannelType.Red,
            "red fine" => ChannelType.RedFine,
            "green" => ChannelType.Green,
            "green fine" => ChannelType.GreenFine,
            "blue" => ChannelType.Blue,
            "blue fine" => ChannelType.BlueFine,
            "white" => ChannelType.White,
            "white fine" => ChannelType.WhiteFine,
            "amber" => ChannelType.Amber,
            "amber fine" => ChannelType.AmberFine,
            "uv" => ChannelType.UV,
            "uv fine" => ChannelType.UVFine,
            "virtual dimmer" => ChannelType.VirtualDimmer,
            "intensity" or "dimmer" or "master dimmer" => ChannelType.Dimmer,
            "dimmer fine" => ChannelType.DimmerFine,
            "shutter/strobe" or "strobe" => ChannelType.Strobe,
            "pan" => ChannelType.Pan,
            "tilt" => ChannelType.Tilt,
            "pan fine" => ChannelType.PanFine,
            "tilt fine" => ChannelType.TiltFine,
            "color" or "colour" or "color wheel" => ChannelType.ColorWheel,
            "gobo wheel" or "gobo" => ChannelType.GoboWheel,
            "zoom" => ChannelType.Zoom,
            "focus" => ChannelType.Focus,
            "prism" => ChannelType.Prism,
            "frost" => ChannelType.Frost,
            "shutter" => ChannelType.Strobe,
            "macro" => ChannelType.Macro,
            "speed" => ChannelType.Speed,
            _ => ChannelType.Unknown,
        };
    }

    // ── Private helpers ──────────────────────────────────────────────────

    private static ImmutableArray<ChannelRecord> CreateChannelRecordsFromFaders(
        ImmutableListWithValueSemantics<FixtureFaderState> faders)
    {
        var builder = ImmutableArray.CreateBuilder<ChannelRecord>(faders.Count);
        for (var i = 0; i < faders.Count; i++)
        {
            var fader = faders[i];
            // Settings may be null, in which case the type comes from MappingName alone.
            var existingMetadata = fader.Settings?.Metadata;

            // Prefer the explicit channel type from the metadata; 16-bit fine
            // channels use its fine variant. Otherwise map from the fader name.
            var channelFunction = existingMetadata?.ChannelType is { } explicitType and not ChannelType.Unknown
                ? (existingMetadata!.Is16BitFine ? explicitType.FineVariant() ?? explicitType : explicitType)
                : MapChannelFunction(fader.MappingName);

            // An empty MappingName gets a 1-based placeholder, so the third unnamed fader becomes
            // "Ch 3".
            var metadata = new LedChannelMetadata
            {
                Name = string.IsNullOrEmpty(fader.MappingName) ? $"Ch {i + 1}" : fader.MappingName,
                Function = channelFunction,
            };

            // Preserve the fader's existing GUID if it has one
            var channelId = fader.Id != Guid.Empty ? fader.Id : Guid.NewGuid();

            // Offset is the fader's position among the addressed faders, not its DmxAddress. Any
            // stored fader metadata is carried into EnrichedMetadata.
            builder.Add(new ChannelRecord(
                Id: channelId,
                Offset: (ushort)i,
                Metadata: metadata,
                MappingName: fader.MappingName,
                EnrichedMetadata: existingMetadata));
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Yields 3 to 6 channels depending on the order. Unlisted orders default to RGB.
    /// </summary>
    private static ImmutableArray<LedChannelMetadata> CreateColorChannelMetadata(ColorOrder order) => order switch
    {
        ColorOrder.RGB => [LedChannelMetadata.Red, LedChannelMetadata.Green, LedChannelMetadata.Blue],
        ColorOrder.RBG => [LedChannelMetadata.Red, LedChannelMetadata.Blue, LedChannelMetadata.Green],
        ColorOrder.GRB => [LedChannelMetadata.Green, LedChannelMetadata.Red, LedChannelMetadata.Blue],
        ColorOrder.GBR => [LedChannelMetadata.Green, LedChannelMetadata.Blue, LedChannelMetadata.Red],
        ColorOrder.BRG => [LedChannelMetadata.Blue, LedChannelMetadata.Red, LedChannelMetadata.Green],
        ColorOrder.BGR => [LedChannelMetadata.Blue, LedChannelMetadata.Green, LedChannelMetadata.Red],
        ColorOrder.RGBW => [LedChannelMetadata.Red, LedChannelMetadata.Green, LedChannelMetadata.Blue, LedChannelMetadata.White],
        ColorOrder.RGBWA => [LedChannelMetadata.Red, LedChannelMetadata.Green, LedChannelMetadata.Blue, LedChannelMetadata.White, LedChannelMetadata.Amber],
        ColorOrder.RGBWAU => [LedChannelMetadata.Red, LedChannelMetadata.Green, LedChannelMetadata.Blue, LedChannelMetadata.White, LedChannelMetadata.Amber, LedChannelMetadata.UV],
        _ => [LedChannelMetadata.Red, LedChannelMetadata.Green, LedChannelMetadata.Blue]
    };

    /// <summary>
    /// Offsets are 0-based within one pixel. In 8-bit mode the offset is i. In 16-bit mode coarse
    /// sits at 2i and fine at 2i+1, so RGB gives R 0, R fine 1, G 2, G fine 3, B 4, B fine 5.
    /// </summary>
    private static ImmutableArray<ChannelRecord> CreateChannelRecords(
        ImmutableArray<LedChannelMetadata> colorChannels,
        ushort baseOffset,
        bool is16Bit)
    {
        if (!is16Bit)
        {
            var builder = ImmutableArray.CreateBuilder<ChannelRecord>(colorChannels.Length);
            for (var i = 0; i < colorChannels.Length; i++)
            {
                builder.Add(new ChannelRecord(
                    Id: Guid.NewGuid(),
                    Offset: (ushort)i,
                    Metadata: colorChannels[i]));
            }
            return builder.ToImmutable();
        }

        // 16-bit: coarse + fine for each color channel
        var builder16 = ImmutableArray.CreateBuilder<ChannelRecord>(colorChannels.Length * 2);
        for (var i = 0; i < colorChannels.Length; i++)
        {
            // A color with no fine variant reuses its coarse metadata in the fine slot, so the
            // channel count still doubles.
            var fineVariant = colorChannels[i].FineVariant ?? colorChannels[i];

            // Coarse
            builder16.Add(new ChannelRecord(
                Id: Guid.NewGuid(),
                Offset: (ushort)(i * 2),
                Metadata: colorChannels[i]));

            // Fine
            builder16.Add(new ChannelRecord(
                Id: Guid.NewGuid(),
                Offset: (ushort)((i * 2) + 1),
                Metadata: fineVariant));
        }
        return builder16.ToImmutable();
    }
}
