/*
 * Adapts a GdtfLibraryStore to IFixtureLibrary. It checks whether a fixture type and mode exist,
 * builds a FixtureLibraryEntry holding one ChannelRecord per mode channel, and recovers a type id
 * and mode from a manufacturer, fixture name and channel count. Every mode and name comparison
 * ignores case.
 */
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Fixtures.Gdtf;

namespace RALBENOR.Utils;

public sealed class GdtfLibrary : IFixtureLibrary
{
    private readonly GdtfLibraryStore store;

    public GdtfLibrary(GdtfLibraryStore store)
    {
        this.store = store;
    }

    public FixtureSource Source => FixtureSource.Gdtf;

    public bool CanResolve(Guid libraryId, string mode)
    {
        // Rejects an empty id or mode before looking anything up. Resolve has no such guard and
        // relies on the lookups failing.
        if (libraryId == Guid.Empty || string.IsNullOrEmpty(mode))
        {
            return false;
        }

        var entry = store.GetById(libraryId);
        return entry is not null && entry.Modes.Any(modeName => modeName.Name.Equals(mode, StringComparison.OrdinalIgnoreCase));
    }

    public FixtureLibraryEntry? Resolve(Guid libraryId, string mode)
    {
        var entry = store.GetById(libraryId);
        if (entry is null)
        {
            return null;
        }

        var modeDef = entry.Modes.FirstOrDefault(m => m.Name.Equals(mode, StringComparison.OrdinalIgnoreCase));
        if (modeDef is null)
        {
            return null;
        }

        // The store returns metadata in the same channel order as the mode. Channels are paired by
        // index, and any position past the end of the list, or a null list, gets null metadata.
        var metadata = store.GetMetadataForMode(libraryId, mode);
        // Created with capacity equal to the channel count, because MoveToImmutable throws unless
        // Count equals Capacity.
        var channels = System.Collections.Immutable.ImmutableArray.CreateBuilder<ChannelRecord>(modeDef.Channels.Count);

        for (var i = 0; i < modeDef.Channels.Count; i++)
        {
            var ch = modeDef.Channels[i];
            var meta = metadata is not null && i < metadata.Count ? metadata[i] : null;

            // Offset is the channel's position in the mode. The id is empty and the value range is
            // fixed at 0–255 for every channel.
            channels.Add(new ChannelRecord(
                Id: Guid.Empty,
                Offset: (ushort)i,
                Metadata: new LedChannelMetadata
                {
                    Name = ch.Name,
                    Function = ch.ChannelType,
                    DefaultValue = ch.DefaultValue
                },
                MappingName: ch.Name,
                EnrichedMetadata: meta,
                Inverted: false,
                IsLocked: false,
                Minimum: 0d,
                Maximum: 255d,
                0,
                255));
        }

        return new FixtureLibraryEntry(
            entry.Manufacturer,
            entry.Name,
            modeDef.Name,
            channels.MoveToImmutable());
    }

    /// <summary>
    /// Searches every entry whose manufacturer and name both match for a mode with exactly
    /// channelCount channels.
    /// </summary>
    public LibraryIdentity? TryRecoverIdentity(string manufacturer, string fixtureName, int channelCount)
    {
        LibraryIdentity? resolvedLibraryIdentity = null;
        foreach (var entry in store.GetAll())
        {
            if (!entry.Manufacturer.Equals(manufacturer, StringComparison.OrdinalIgnoreCase)
                || !entry.Name.Equals(fixtureName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (var mode in entry.Modes)
            {
                if (mode.ChannelCount == channelCount)
                {
                    if (resolvedLibraryIdentity is not null)
                    {
                        // A second matching mode, in the same entry or in another one, makes the
                        // answer ambiguous, so null is returned instead of picking one.
                        return null;
                    }

                    resolvedLibraryIdentity = new LibraryIdentity(entry.FixtureTypeId, mode.Name);
                }
            }
        }

        return resolvedLibraryIdentity;
    }
}
