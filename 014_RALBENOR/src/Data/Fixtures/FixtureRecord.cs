using System.Collections.Immutable;
using RALBENOR.Data.Enums;

namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Immutable record representing a DMX fixture instance.
/// This is a pure data structure with no responsibility for calculations or mapping.
///
/// <para>Fixtures do not "target" presets or groups; presets and groups reference fixtures
/// from the outside. Behaviors (Presets, Groups) depend on fixtures; fixtures know nothing
/// about them.</para>
///
/// <para>Numeric defaults (Universe=0, StartChannel=0, ChannelCount=0) and string defaults
/// (Manufacturer="", Mode="", Name="") are placeholders that flag incomplete records.</para>
/// </summary>
public sealed record FixtureRecord
{
    /// <summary>
    /// Unique identifier for this fixture instance.
    /// </summary>
    public required Guid Id { get; init; }

    /// <summary>
    /// Name/label of this fixture instance for identification purposes.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Id of the group this fixture belongs to — not to be confused with <see cref="DatabaseId"/>,
    /// which references the template this fixture instance was added from.
    ///
    /// <para><c>Guid.Empty</c> means ungrouped (the default).</para>
    /// </summary>
    public Guid GroupId { get; init; }

    /// <summary>
    /// Universe number this fixture is assigned to (1-based).
    /// </summary>
    public required ushort Universe { get; init; }

    /// <summary>
    /// Starting DMX channel number within the universe (1-512).
    /// </summary>
    public required ushort StartChannel { get; init; }

    /// <summary>
    /// Number of channels this fixture occupies in the universe.
    /// </summary>
    public required ushort ChannelCount { get; init; }

    /// <summary>
    /// Channel information including types, functions, and addressing.
    /// This is the overlay metadata that describes what each channel does.
    /// </summary>
    public required ImmutableArray<ChannelRecord> Channels { get; init; }

    /// <summary>
    /// Source format that this fixture record was created from.
    /// </summary>
    public required FixtureSource Source { get; init; }

    /// <summary>
    /// Id of the fixture definition this record was created from. <b>Not</b> the same as
    /// <see cref="GroupId"/>, which is group membership.
    /// </summary>
    public Guid DatabaseId { get; init; }

    /// <summary>
    /// Manufacturer name used when adding this fixture through selector flow.
    /// May be an empty string for fixtures that were not added that way.
    /// </summary>
    public string Manufacturer { get; init; } = "";

    /// <summary>
    /// Mode name used when adding this fixture through selector flow.
    /// May be an empty string for fixtures not added via selector flow.
    /// </summary>
    public string Mode { get; init; } = "";

    // ====== Buffalo compatibility fields ======
    // Kept for round-trip preservation of legacy data.

    /// <summary>Colour assigned to this fixture instance.</summary>
    public uint Color { get; init; }

    /// <summary>Legacy Buffalo "favourite" flag.</summary>
    public bool IsFavourite { get; init; }

    /// <summary>Legacy Buffalo fader index; -1 when unset.</summary>
    public int BaseFaderIndex { get; init; } = -1;

    /// <summary>Buffalo-side LED-mapping flag.</summary>
    public bool IsLedMapped { get; init; }

    /// <summary>Legacy Buffalo LED-strip reference.</summary>
    public Guid LedStripId { get; init; }

    /// <summary>
    /// True when this fixture record carries any colour channel.
    /// </summary>
    public bool IsColorFixture
    {
        // Unlike FixturePixels, fine colour channels count here too.
        get
        {
            return Channels.Any(x =>
                x.Metadata.IsColorChannel);
        }
    }

    /// <summary>
    /// True when this fixture has RGB channels but no hardware Dimmer channel.
    /// </summary>
    public bool HasVirtualDimmer
    {
        get
        {
            bool hasDimmer = false, hasRgb = false;

            foreach (var ch in Channels)
            {
                if (ch.Metadata.Function == ChannelType.Dimmer)
                    hasDimmer = true;

                // Only coarse RGB components count, so a fixture with only fine RGB channels
                // reports no virtual dimmer.
                if (ch.Metadata.Function.IsRgbComponent() && !ch.Metadata.Function.IsFineVariant())
                    hasRgb = true;
            }

            // Any Dimmer channel, coarse or not, rules out the virtual dimmer.
            return !hasDimmer && hasRgb;
        }
    }

    /// <summary>
    /// Absolute DMX/dense-array address where this fixture begins.
    /// Computed as: (universe - 1) * 512 + startChannel.
    /// </summary>
    public int AbsoluteStartAddress => ((Universe - 1) * AppConstraints.UniverseSize) + StartChannel;

    /// <summary>
    /// Absolute DMX/dense-array address where this fixture ends (inclusive).
    /// Computed as: AbsoluteStartAddress + channelCount - 1.
    /// </summary>
    public int AbsoluteEndAddress => AbsoluteStartAddress + ChannelCount - 1;

    /// <summary>
    /// Last occupied DMX channel within the fixture's own universe (1-512).
    /// Computed as: StartChannel + ChannelCount - 1.
    /// Use this for DMX XML serialization ("end" attribute).
    /// </summary>
    public ushort DmxEndChannel => (ushort)(StartChannel + ChannelCount - 1);

    /// <summary>
    /// Replaces record equality because ImmutableArray compares by reference; the channel lists are
    /// compared element by element instead.
    /// </summary>
    public bool Equals(FixtureRecord? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Every property the record declares is compared here and hashed below; a new property
        // must be added to both or equal records may hash differently.
        return Id == other.Id
            && Name == other.Name
            && GroupId == other.GroupId
            && Universe == other.Universe
            && StartChannel == other.StartChannel
            && ChannelCount == other.ChannelCount
            && Source == other.Source
            && DatabaseId == other.DatabaseId
            && Manufacturer == other.Manufacturer
            && Mode == other.Mode
            && Color == other.Color
            && IsFavourite == other.IsFavourite
            && BaseFaderIndex == other.BaseFaderIndex
            && IsLedMapped == other.IsLedMapped
            && LedStripId == other.LedStripId
            && Channels.SequenceEqual(other.Channels);
    }

    public override int GetHashCode()
    {
        HashCode hash = default;

        hash.Add(Id);
        hash.Add(Name);
        hash.Add(GroupId);
        hash.Add(Universe);
        hash.Add(StartChannel);
        hash.Add(ChannelCount);
        hash.Add(Source);
        hash.Add(DatabaseId);
        hash.Add(Manufacturer);
        hash.Add(Mode);
        hash.Add(Color);
        hash.Add(IsFavourite);
        hash.Add(BaseFaderIndex);
        hash.Add(IsLedMapped);
        hash.Add(LedStripId);

        // Hashes channel elements rather than the array, matching the SequenceEqual in Equals.
        foreach (ChannelRecord channel in Channels)
        {
            hash.Add(channel);
        }

        return hash.ToHashCode();
    }

    /// <summary>
    /// Returns a copy of this record with <see cref="Id"/> and every channel's Id replaced by
    /// fresh Guids. The source record is unchanged.
    /// </summary>
    public FixtureRecord CloneWithNewIds()
    {
        // Channel Ids are renewed too, so the clone shares no Id with its source.
        ImmutableArray<ChannelRecord> newChannels = [.. Channels.Select(c => c with { Id = Guid.NewGuid() })];

        return this with
        {
            Id = Guid.NewGuid(),
            Channels = newChannels
        };
    }

    /// <summary>
    /// Returns a copy of this record with metadata / mapping-name / enriched-metadata copied from
    /// <paramref name="donor"/> per matching channel by position.
    ///
    /// <para>The target's channel Ids are preserved (an empty one gets a fresh Guid) — only the
    /// enrichment fields are replaced. Channel order matters: callers must ensure the donor's
    /// channel list is in the target's order.</para>
    ///
    /// <para>Returns this when channel counts differ.</para>
    /// </summary>
    public FixtureRecord WithEnrichmentFrom(FixtureRecord donor)
    {
        ArgumentNullException.ThrowIfNull(donor);

        // Returns the same instance, so callers cannot tell a skipped enrichment from one that
        // changed nothing except by comparison.
        if (donor.Channels.Length != Channels.Length)
        {
            return this;
        }

        ImmutableArray<ChannelRecord>.Builder builder = ImmutableArray.CreateBuilder<ChannelRecord>(Channels.Length);

        for (int i = 0; i < Channels.Length; i++)
        {
            ChannelRecord target = Channels[i];
            ChannelRecord donorChannel = donor.Channels[i];

            builder.Add(target with
            {
                Metadata = donorChannel.Metadata,
                MappingName = donorChannel.MappingName,
                EnrichedMetadata = donorChannel.EnrichedMetadata,
                Id = target.Id == Guid.Empty ? Guid.NewGuid() : target.Id
            });
        }

        return this with { Channels = builder.ToImmutable() };
    }
}
