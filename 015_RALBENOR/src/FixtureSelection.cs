/*
 * Keeps a mutable selection of fixtures and reports each edit as a SelectionDelta. A fixture can
 * be selected fully, by a set of channel offsets (pixels), or through one or more source ids.
 * Every public mutator runs its edit inside Commit. Commit snapshots the entries before and after
 * the edit, drops entries left unselected, republishes the fixture id array and the source set
 * with volatile writes, and diffs the two snapshots. FixtureIds and SelectedSources read only
 * those published values, while the other queries read the dictionary directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;

internal sealed class FixtureSelection
{
    /// <summary>
    /// Holds the selection in insertion order; entriesById indexes the same Entry objects, and both
    /// are changed only through AddEntry, RemoveEntry and ClearEntries so they stay in step.
    /// </summary>
    private readonly List<Entry> entries = [];
    private readonly Dictionary<System.Guid, Entry> entriesById = [];
    /// <summary>
    /// Commit replaces this array with a new one rather than mutating it, so a volatile read yields
    /// a complete list.
    /// </summary>
    private System.Guid[] fixtureIds = System.Array.Empty<System.Guid>();
    private ImmutableHashSet<System.Guid> sources = ImmutableHashSet<System.Guid>.Empty;

    public IReadOnlyList<System.Guid> FixtureIds {
        get
            => Volatile.Read(in fixtureIds);
    }

    public ImmutableHashSet<System.Guid> SelectedSources {
        get
            => Volatile.Read(in sources);
    }

    public bool Contains(System.Guid fixtureId) {
        return entriesById.ContainsKey(fixtureId);
    }

    /// <summary>
    /// Also true when the entry has any source, because sources count as a whole-fixture selection.
    /// </summary>
    public bool IsWhole(System.Guid fixtureId) {
        return entriesById.TryGetValue(fixtureId, out var entry) && entry.IsWhole;
    }

    /// <summary>
    /// Returns a fresh copy, so callers cannot alter the entry; absent, whole or offset-less
    /// fixtures give null.
    /// </summary>
    public IReadOnlySet<ushort>? GetSelectedOffsets(System.Guid fixtureId) {
        return entriesById.TryGetValue(fixtureId, out var entry) && !entry.IsWhole && entry.Offsets is { } offsets
            ? offsets.ToHashSet()
            : null;
    }

    public SelectionDelta Replace(
        IReadOnlyList<System.Guid> fixtureIds)
    {
        // ToList forces every lookup before the dictionary is cleared. Existing Entry objects are
        // reused, so their Sources survive while they are reset to full. Distinct keeps AddEntry
        // from adding an id twice.
        return Commit(() => {
            var selected = fixtureIds.Distinct()
                      .Select(id => {
                          var entry = entriesById.TryGetValue(id, out var existing) ? existing : new Entry(id);
                          entry.IsFull = true;
                          entry.Offsets = null;

                          return entry;
                      })
                      .ToList();
            entries.Clear();
            entriesById.Clear();
            foreach (var entry in selected)
                AddEntry(entry);
        });
    }

    public SelectionDelta Add(
        IReadOnlyList<System.Guid> fixtureIds)
    {
        return Commit(() => {
            foreach (var fixtureId in fixtureIds)
                SelectFully(fixtureId);
        });
    }

    public SelectionDelta Toggle(
        System.Guid fixtureId)
    {
        return Commit(() => {
            // An entry that is present is removed however it was selected, sources included;
            // otherwise the fixture becomes fully selected.
            if (!RemoveEntry(fixtureId))
                SelectFully(fixtureId);
        });
    }

    public SelectionDelta Remove(
        IReadOnlyCollection<System.Guid> fixtureIds)
    {
        return Commit(() => {
            foreach (var fixtureId in fixtureIds)
                RemoveEntry(fixtureId);
        });
    }

    public SelectionDelta Clear()
    {
        return Commit(ClearEntries);
    }

    public SelectionDelta SelectPixels(
        IReadOnlyList<RALBENOR.Data.Models.LedMapping.PixelRef> pixels,
        RALBENOR.Data.Models.LedMapping.PixelSelectMode mode)
    {
        return Commit(() => {
            if (mode == RALBENOR.Data.Models.LedMapping.PixelSelectMode.Replace)
                ClearEntries();

            // A fixture with no entry yet simply gets these offsets, whatever the mode.
            foreach (var group in pixels.GroupBy(p => p.FixtureId)) {
                var offsets = group.Select(p => p.ChannelOffset).ToHashSet();

                if (!entriesById.TryGetValue(group.Key, out var entry)) {
                    AddEntry(new Entry(group.Key) {
                        Offsets = offsets
                    });

                    continue;
                }

                switch (mode) {
                    case RALBENOR.Data.Models.LedMapping.PixelSelectMode.Toggle:
                        // Toggling pixels on a whole or offset-less entry drops the entire entry,
                        // including its sources.
                        if (entry.IsWhole || entry.Offsets is null) {
                            RemoveEntry(group.Key);

                            continue;
                        }

                        // For example, offsets {1,2} toggled with {2,3} leave {1,3}; toggling
                        // {1,2} with {1,2} leaves an empty set, and the entry is then removed.
                        entry.Offsets.SymmetricExceptWith(offsets);

                        if (!entry.IsSelected)
                            RemoveEntry(group.Key);

                        continue;
                    default:
                        // A whole entry already covers every pixel, so the new offsets are not
                        // recorded.
                        if (entry.IsWhole)
                            continue;

                        (entry.Offsets ??= new()).UnionWith(offsets);

                        continue;
                }
            }
        });
    }

    /// <summary>
    /// The snapshot is a List&lt;Entry&gt; of deep copies typed as object; RestoreSnapshot casts it
    /// back, so it accepts only values from this method.
    /// </summary>
    public object CreateSnapshot()
    {
        return entries.Select(CopyEntry)
                  .ToList();
    }

    public SelectionDelta RestoreSnapshot(
        object snapshot,
        IReadOnlyList<RALBENOR.Data.Models.LedMapping.PixelRef> pixels)
    {
        // After the snapshot is restored, pixels are merged as in SelectPixels' default mode.
        return Commit(() => {
            ClearEntries();

            foreach (var entry in (List<Entry>)snapshot)
                AddEntry(CopyEntry(entry));

            foreach (var group in pixels.GroupBy(p => p.FixtureId)) {
                var offsets = group.Select(p => p.ChannelOffset)
                          .ToHashSet();

                if (!entriesById.TryGetValue(group.Key, out var entry)) {
                    AddEntry(new Entry(group.Key) {
                        Offsets = offsets
                    });

                    continue;
                }

                if (entry.IsWhole)
                    continue;

                (entry.Offsets ??= new()).UnionWith(offsets);
            }
        });
    }

    /// <summary>
    /// Copies both sets so the snapshot and the live entries never share mutable state.
    /// </summary>
    private static Entry CopyEntry(
        Entry source)
    {
        var copy = new Entry(source.Id) {
            IsFull = source.IsFull,
            Offsets = source.Offsets is null
                ? null
                : source.Offsets.ToHashSet()
        };
        copy.Sources.UnionWith(source.Sources);

        return copy;
    }

    /// <summary>
    /// Each tuple is (source, fixtureId); several sources may feed one fixture.
    /// </summary>
    public SelectionDelta SelectFromSources(
        IReadOnlyList<(System.Guid, System.Guid)> sourcedFixtures,
        bool additive)
    {
        return Commit(() => {
            if (!additive)
                ClearEntries();

            foreach (var (source, fixtureId) in sourcedFixtures)
                GetOrAdd(fixtureId).Sources.Add(source);
        });
    }

    public SelectionDelta ToggleSource(
        System.Guid source,
        System.Guid fixtureId)
    {
        return Commit(() => {
            // A source already on the entry is removed, and the entry goes with it if nothing else
            // keeps it selected; otherwise the source is added.
            if (entriesById.TryGetValue(fixtureId, out var entry) && entry.Sources.Remove(source)) {
                if (!entry.IsSelected)
                    RemoveEntry(fixtureId);

                return;
            }

            GetOrAdd(fixtureId).Sources.Add(source);
        });
    }

    /// <summary>
    /// Each fixture is recorded as its own source.
    /// </summary>
    public SelectionDelta SelectAsSources(
        IReadOnlyCollection<System.Guid> fixtureIds)
    {
        return Commit(() => {
            foreach (var fixtureId in fixtureIds)
                GetOrAdd(fixtureId).Sources.Add(fixtureId);
        });
    }

    private Entry GetOrAdd(
        System.Guid fixtureId)
    {
        if (entriesById.TryGetValue(fixtureId, out var entry))
            return entry;

        entry = new Entry(fixtureId);
        AddEntry(entry);

        return entry;
    }

    private void SelectFully(
        System.Guid fixtureId)
    {
        var entry = GetOrAdd(fixtureId);
        entry.IsFull = true;
        entry.Offsets = null;
    }

    private void AddEntry(
        Entry entry)
    {
        entries.Add(entry);
        entriesById[entry.Id] = entry;
    }

    private bool RemoveEntry(
        System.Guid fixtureId)
    {
        if (!entriesById.Remove(fixtureId, out var entry))
            return false;

        entries.Remove(entry);

        return true;
    }

    private void ClearEntries()
    {
        entries.Clear();
        entriesById.Clear();
    }

    /// <summary>
    /// Runs change, then builds the delta from ordered Shots taken before and after. Example:
    /// before [A,B], after [B,C] gives added [C], removed [A], and changed [C,A] (plus B if its
    /// content differs).
    /// </summary>
    private SelectionDelta Commit(
        System.Action change)
    {
        var before = entries.Select(ToShot).ToList();
        var previousSources = this.SelectedSources;

        change();

        // Sweeps entries the edit left with no full flag, no offsets and no sources, for example
        // after pixels were toggled off or a source was removed.
        foreach (var entry in entries.Where(x => !x.IsSelected).ToList())
            RemoveEntry(entry.Id);

        var after = entries.Select(ToShot).ToList();
        var currentSources = entries.SelectMany(x => x.Sources).ToImmutableHashSet();

        Volatile.Write(ref fixtureIds, entries.Select(x => x.Id).ToArray());
        Volatile.Write(ref sources, currentSources);

        var beforeIds = before.Select(x => x.Fixture).ToList();
        var afterIds = after.Select(x => x.Fixture).ToList();
        var beforeSet = beforeIds.ToHashSet();
        var afterSet = afterIds.ToHashSet();
        var beforeById = before.ToDictionary(x => x.Fixture);
        var afterById = after.ToDictionary(x => x.Fixture);

        // The union covers added, removed and content-changed ids, because a missing lookup on
        // either side counts as a change.
        var changed = afterSet.Union(beforeSet)
                  .Where(id => !beforeById.TryGetValue(id, out var old)
                               || !afterById.TryGetValue(id, out var current)
                               || !current.HasSameContent(old))
                  .ToList();

        // The reorder flag compares the relative order of ids present on both sides. Before
        // [A,B,C] and after [B,A] give [A,B] versus [B,A], so the flag is true.
        return new SelectionDelta(
            afterIds.Where(id => !beforeSet.Contains(id)).ToList(),
            beforeIds.Where(id => !afterSet.Contains(id)).ToList(),
            changed,
            !beforeIds.Where(afterSet.Contains).SequenceEqual(afterIds.Where(beforeSet.Contains)),
            currentSources.Except(previousSources).ToList(),
            previousSources.Except(currentSources).ToList());
    }

    /// <summary>
    /// Offsets are sorted so that comparison ignores hash-set order. Whole entries record null
    /// pixels, so stray offsets on them never register as a change.
    /// </summary>
    private static Shot ToShot(
        Entry entry)
    {
        var pixels = !entry.IsWhole
            ? entry.Offsets?.OrderBy(x => x).ToArray()
            : null;

        return new Shot(entry.Id, entry.IsWhole, pixels);
    }

    private sealed class Entry
    {
        private readonly System.Guid id;
        private bool isFull;
        private HashSet<ushort>? offsets;
        private readonly HashSet<System.Guid> sources;

        public Entry(
            System.Guid id)
        {
            this.id = id;
            this.sources = [];
        }

        public System.Guid Id
            => this.id;

        public bool IsFull {
            get
                => this.isFull;
            set
                => this.isFull = value;
        }

        public HashSet<ushort>? Offsets {
            get
                => this.offsets;
            set
                => this.offsets = value;
        }

        public HashSet<System.Guid> Sources
            => this.sources;

        /// <summary>
        /// An entry with an empty offset set and no flag or sources is unselected, which is what
        /// Commit sweeps.
        /// </summary>
        public bool IsSelected
            => this.IsFull || this.Offsets is { Count: > 0 } || this.Sources.Count > 0;

        public bool IsWhole
            => this.IsFull || this.Sources.Count > 0;
    }

    private readonly record struct Shot(
        System.Guid Fixture,
        bool Whole,
        ushort[]? Pixels)
    {
        /// <summary>
        /// Equal only when both shots are whole or both are not, and their pixel arrays are both
        /// null or match element by element.
        /// </summary>
        public bool HasSameContent(
            Shot other)
        {
            if (this.Whole != other.Whole)
                return false;

            if (this.Pixels is not null)
                return other.Pixels is not null && this.Pixels.SequenceEqual(other.Pixels);

            return other.Pixels is null;
        }
    }
}
