using System;
using System.Collections.Generic;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Output.Transform;

/// <summary>
/// Where the intensity channels of the patched fixtures sit in each universe, rebuilt from the
/// fixture list and read per frame through an immutable snapshot.
/// </summary>
public sealed class ChannelTypeMap
{
    private const int UniverseLength = 512;

    /// <summary>One patched fixture: its 0-based universe and start channel and its channels.</summary>
    public struct FixtureEntry
    {
        public ushort Universe { get; init; }
        public ushort StartChannel { get; init; }
        public (ushort Offset, ChannelType Type, bool HasCoarse, int FineOffset)[] Channels { get; init; }
        public bool HasVirtualDimmer { get; init; }
        public Guid FixtureId { get; init; }
    }

    /// <summary>An intensity channel of a universe and its fine partner (-1 when it has none).</summary>
    public readonly record struct IntensitySlot(int Channel, int FineChannel);

    /// <summary>A fixture with a virtual dimmer: its slots are <c>Count</c> intensity slots from <c>First</c>.</summary>
    public readonly record struct VirtualDimmerEntry(Guid FixtureId, int First, int Count);

    /// <summary>The map at one rebuild.</summary>
    public sealed class Snapshot
    {
        internal static readonly Snapshot Empty = new(new Dictionary<int, IntensitySlot[]>(), new Dictionary<int, VirtualDimmerEntry[]>());

        private readonly Dictionary<int, IntensitySlot[]> slots;
        private readonly Dictionary<int, VirtualDimmerEntry[]> virtualDimmers;

        internal Snapshot(Dictionary<int, IntensitySlot[]> slots, Dictionary<int, VirtualDimmerEntry[]> virtualDimmers)
        {
            this.slots = slots;
            this.virtualDimmers = virtualDimmers;
        }

        /// <summary>How many universes hold at least one fixture.</summary>
        public int PatchedUniverseCount => slots.Count;

        public ReadOnlySpan<IntensitySlot> GetIntensitySlots(int universe)
            => slots.TryGetValue(universe, out var s) ? s : ReadOnlySpan<IntensitySlot>.Empty;

        internal ReadOnlySpan<VirtualDimmerEntry> GetVirtualDimmers(int universe)
            => virtualDimmers.TryGetValue(universe, out var v) ? v : ReadOnlySpan<VirtualDimmerEntry>.Empty;
    }

    private volatile Snapshot current = Snapshot.Empty;

    /// <summary>
    /// Replaces the map. A fixture's intensity channels are its dimmers; a fixture without a
    /// dimmer takes its colour-mix channels. Fine bytes go with their coarse channel.
    /// </summary>
    public void Rebuild(FixtureEntry[] entries)
    {
        var slotLists = new Dictionary<int, List<IntensitySlot>>();
        var dimmerLists = new Dictionary<int, List<VirtualDimmerEntry>>();
        foreach (var entry in entries)
        {
            var channels = entry.Channels ?? [];
            if (!slotLists.TryGetValue(entry.Universe, out var list))
                slotLists[entry.Universe] = list = new List<IntensitySlot>();

            var hasDimmer = Array.Exists(channels, c => c.Type == ChannelType.Dimmer);
            var first = list.Count;
            foreach (var (offset, type, hasCoarse, fineOffset) in channels)
            {
                var intensity = hasDimmer ? type == ChannelType.Dimmer : type.IsColorChannel() && !type.IsFineVariant();
                var channel = entry.StartChannel + offset;
                if (!intensity || channel >= UniverseLength)
                    continue;
                var fine = hasCoarse && fineOffset != 0 && channel + fineOffset is var f && f >= 0 && f < UniverseLength ? f : -1;
                list.Add(new IntensitySlot(channel, fine));
            }

            if (entry.HasVirtualDimmer && list.Count > first)
            {
                if (!dimmerLists.TryGetValue(entry.Universe, out var dimmers))
                    dimmerLists[entry.Universe] = dimmers = new List<VirtualDimmerEntry>();
                dimmers.Add(new VirtualDimmerEntry(entry.FixtureId, first, list.Count - first));
            }
        }

        var slots = new Dictionary<int, IntensitySlot[]>();
        foreach (var (u, l) in slotLists)
            slots[u] = l.ToArray();
        var virtualDimmers = new Dictionary<int, VirtualDimmerEntry[]>();
        foreach (var (u, l) in dimmerLists)
            virtualDimmers[u] = l.ToArray();
        current = new Snapshot(slots, virtualDimmers);
    }

    public Snapshot GetSnapshot() => current;

    public ReadOnlySpan<VirtualDimmerEntry> GetVirtualDimmersForUniverse(Snapshot snapshot, int universe)
        => snapshot.GetVirtualDimmers(universe);

    public int GetPatchedUniverseCount() => current.PatchedUniverseCount;
}
