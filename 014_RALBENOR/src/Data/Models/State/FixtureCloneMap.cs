using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.Models.State;

/// <summary>
/// Source→clone address translation for one fixture pair: the clone fixture's id plus one
/// <see cref="ChannelCloneMap"/> per compared channel (in definition order).
/// </summary>
public sealed record FixtureCloneMap
{
    /// <summary>Receiving fixture's GDTF id.</summary>
    public Guid SourceFixtureId { get; init; }

    /// <summary>The synthetic clone's GDTF id.</summary>
    public Guid CloneFixtureId { get; init; }

    /// <summary>Per-channel mappings in definition order.</summary>
    public IReadOnlyList<ChannelCloneMap> Channels { get; init; } = Array.Empty<ChannelCloneMap>();

    /// <summary>
    /// Visualiser units between paired sources: the source fixture's width plus a fixed gap
    /// for the pair. 0 when no positive finite width resolves.
    /// </summary>
    public float VisualiserSpacing { get; init; }
}

/// <summary>One source→clone channel mapping by stable GDTF channel id.</summary>
public sealed record ChannelCloneMap
{
    /// <summary>Source channel GDTF id.</summary>
    public Guid SourceChannelId { get; init; }

    /// <summary>DMX address of the source channel (fixture start address plus channel offset).</summary>
    public int SourceDmxAddress { get; init; }

    /// <summary>Clone channel GDTF id.</summary>
    public Guid CloneChannelId { get; init; }

    /// <summary>DMX address of the clone channel (fixture start address plus channel offset).</summary>
    public int CloneDmxAddress { get; init; }
}

/// <summary>
/// Positional pairing helper: pairs channels by definition ordinal (source channel i ↔
/// clone channel i), up to the shorter of the two channel lists.
/// </summary>
public static class FixtureCloneMapBuilder
{
    /// <summary>
    /// Builds one <see cref="FixtureCloneMap"/> per loaded pair.
    /// </summary>
    /// <param name="pairs">Source (receiving) and clone (generated) records per pair.</param>
    /// <param name="visualiserWidthOf">Resolves a source fixture's visualiser width;
    /// <c>null</c> leaves <see cref="FixtureCloneMap.VisualiserSpacing"/> at 0.</param>
    public static IReadOnlyList<FixtureCloneMap> Build(
        IReadOnlyList<(FixtureRecord Source, FixtureRecord Clone)> pairs,
        Func<FixtureRecord, float>? visualiserWidthOf = null)
    {
        // An empty pairs list gives an empty result; only the list itself is checked for null.
        ArgumentNullException.ThrowIfNull(pairs);

        var maps = new List<FixtureCloneMap>(pairs.Count);
        foreach (var (srcRecord, cloneRecord) in pairs)
        {
            // Extra channels on the longer fixture are dropped, so a mismatched pair maps only its
            // common prefix.
            var count = Math.Min(srcRecord.Channels.Length, cloneRecord.Channels.Length);
            var chanMaps = new List<ChannelCloneMap>(count);
            for (var i = 0; i < count; i++)
            {
                // Pairing is by position, not by channel id, so both fixtures must list their
                // channels in the same definition order.
                var sourceChannel = srcRecord.Channels[i];
                var cloneChannel = cloneRecord.Channels[i];
                // Addresses are the start address plus the offset, e.g. start 101 with offset 4
                // gives 105; no range check against the 512-channel universe is made here.
                chanMaps.Add(new ChannelCloneMap
                {
                    SourceChannelId = sourceChannel.Id,
                    SourceDmxAddress = srcRecord.AbsoluteStartAddress + sourceChannel.Offset,
                    CloneChannelId = cloneChannel.Id,
                    CloneDmxAddress = cloneRecord.AbsoluteStartAddress + cloneChannel.Offset,
                });
            }

            // A map is added even when no channels pair, so the output always has one entry per
            // input pair.
            maps.Add(new FixtureCloneMap
            {
                SourceFixtureId = srcRecord.Id,
                CloneFixtureId = cloneRecord.Id,
                Channels = chanMaps,
                // Width + a fixed 0.15 gap; 0 when no positive finite width resolves.
                VisualiserSpacing = (visualiserWidthOf is null ? (float?)null : visualiserWidthOf(srcRecord)) is { } width
                    && float.IsFinite(width) && width > 0
                    ? width + 0.15f
                    : 0f,
            });
        }

        return maps;
    }
}
