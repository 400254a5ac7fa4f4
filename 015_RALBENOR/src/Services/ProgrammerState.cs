using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Text;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Rx;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;

namespace RALBENOR.Services;

/// <summary>
/// Thread-safe programmer buffer. Every mutation bumps Version, so observers can detect changes by
/// polling it.
/// </summary>
public sealed class ProgrammerState : IProgrammerState, IDisposable
{
    private long _version;

    /// <summary>
    /// Current edit buffer (programmer "green").
    /// Key is a full <see cref="ChannelTarget"/>.
    /// </summary>
    private readonly ConcurrentDictionary<ChannelTarget, ProgrammerEntry> _entries = new();

    /// <summary>
    /// Programmer edits stashed by <see cref="StashAndClear"/>. Merged back on
    /// <see cref="RestoreFromStash"/>.
    /// </summary>
    private ConcurrentDictionary<ChannelTarget, ProgrammerEntry>? _stash;

    private readonly IChannelKindResolver? _resolver;
    private readonly IDisposable? _fixtureSubscription;

    /// <summary>
    /// Constructor without a resolver. Without a resolver,
    /// <see cref="ClearFixtures"/> removes nothing (no way to map id → fixture).
    /// </summary>
    public ProgrammerState()
    {
    }

    /// <summary>
    /// Construct with a channel-kind resolver. Used in
    /// <see cref="ClearFixtures"/> to map a channel's id back to its parent
    /// <see cref="FixtureRecord"/>.
    /// </summary>
    public ProgrammerState(IChannelKindResolver resolver)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        this._resolver = resolver;
    }

    /// <summary>
    /// Constructed with a channel-kind resolver AND a fixture store. Subscribes
    /// to the store's change stream so that any removed fixtures purge their
    /// per-channel programmer entries automatically.
    /// </summary>
    public ProgrammerState(IChannelKindResolver resolver, IFixtureStore fixtures)
        : this(resolver)
    {
        ArgumentNullException.ThrowIfNull(fixtures);
        // Only diffs that actually remove fixtures reach the handler. Additions and edits never
        // touch programmer entries.
        this._fixtureSubscription = fixtures.StateChanged.WithDiff()
            .Where(diff => diff.RemovedFixtures.Count > 0)
            .Subscribe(this.OnFixturesChanged);
    }

    /// <summary>
    /// Drops programmer entries, live and stashed, whose
    /// <see cref="ChannelTarget.ChannelId"/> is one of the supplied channel ids.
    /// </summary>
    private void RemoveChannels(IEnumerable<Guid> channelIds)
    {
        // Materialised once, so a lazy sequence is enumerated a single time and lookups are O(1).
        var removed = channelIds.ToHashSet();

        // ConcurrentDictionary allows removal while its keys are being enumerated, so no copy is
        // needed.
        foreach (ChannelTarget key in _entries.Keys)
        {
            if (removed.Contains(key.ChannelId))
            {
                _entries.TryRemove(key, out _);
            }
        }

        // The stash is read into a local because another thread may replace or null the field
        // during the loop.
        ConcurrentDictionary<ChannelTarget, ProgrammerEntry>? stash = _stash;
        if (stash != null)
        {
            foreach (ChannelTarget key in stash.Keys)
            {
                if (removed.Contains(key.ChannelId))
                {
                    stash.TryRemove(key, out _);
                }
            }
        }

        // Bumped even when nothing matched, so Version counts calls rather than effective changes.
        this.BumpVersion();
    }

    public void Dispose()
    {
        this._fixtureSubscription?.Dispose();
    }

    /// <summary>
    /// Records a grabbed level for this channel: sets the value and marks the
    /// entry as actively grabbed. A new entry takes the supplied origin; an
    /// existing entry keeps its origin.
    /// </summary>
    public void MarkGrabbed(ChannelTarget target, byte value, ProgrammerEntryOrigin origin)
    {
        // An entry that already exists keeps its original Origin. Only Value and the grabbed flag
        // change.
        this._entries.AddOrUpdate(target,
            key => new ProgrammerEntry { Value = value, IsActivelyGrabbed = true, Origin = origin },
            (key, existing) => existing with { Value = value, IsActivelyGrabbed = true });
        this.BumpVersion();
    }

    /// <summary>
    /// Update the value of an existing programmer entry without changing its
    /// <see cref="ProgrammerEntry.IsActivelyGrabbed"/> flag or its
    /// <see cref="ProgrammerEntry.Origin"/>. Where the entry doesn't exist yet,
    /// this creates one with the supplied origin, marked as actively grabbed.
    /// </summary>
    public void UpdateValue(ChannelTarget target, byte value, ProgrammerEntryOrigin origin)
    {
        // An entry that already exists keeps both its Origin and its grabbed flag. Only a newly
        // created entry is marked as grabbed.
        this._entries.AddOrUpdate(target,
            key => new ProgrammerEntry { Value = value, IsActivelyGrabbed = true, Origin = origin },
            (key, existing) => existing with { Value = value });
        this.BumpVersion();
    }

    /// <summary>
    /// Releases the entry for this channel. Entries of one origin are removed
    /// outright; all others stay with their
    /// <see cref="ProgrammerEntry.IsActivelyGrabbed"/> flag set to
    /// <see langword="false"/>, so the faders can keep showing the last-known
    /// value.
    /// </summary>
    public void MarkReleased(ChannelTarget target)
    {
        // An unknown target leaves the state untouched and does not bump Version.
        if (_entries.TryGetValue(target, out ProgrammerEntry current))
        {
            // Live-input entries are removed outright; only other origins remain visible as
            // released values.
            if (current.Origin == ProgrammerEntryOrigin.ReceivedArtNet)
            {
                _entries.TryRemove(target, out _);
            }
            else
            {
                ProgrammerEntry released = current with { IsActivelyGrabbed = false };
                // Compare-and-swap against the value just read, so a write made in between is not
                // overwritten.
                _entries.TryUpdate(target, released, current);
            }
            this.BumpVersion();
        }
    }

    /// <summary>
    /// Remove only entries whose <see cref="ProgrammerEntryOrigin"/> is
    /// <see cref="ProgrammerEntryOrigin.Edit"/>. All other entries are
    /// kept.
    /// </summary>
    public void ClearEditOriginEntries()
    {
        // Bumps Version even when no EditValue entries exist.
        foreach (KeyValuePair<ChannelTarget, ProgrammerEntry> pair in this._entries)
        {
            if (pair.Value.Origin == ProgrammerEntryOrigin.Edit)
            {
                _ = this._entries.TryRemove(pair.Key, out _);
            }
        }

        this.BumpVersion();
    }

    /// <inheritdoc />
    public IEnumerable<ProgrammerFaderSnapshot> GetProgrammerFaders()
    {
        // Lazy iterator over the live dictionary. Callers may see entries change during
        // enumeration and should materialise the result if they need a stable snapshot.
        foreach (KeyValuePair<ChannelTarget, ProgrammerEntry> pair in this._entries)
        {
            yield return new ProgrammerFaderSnapshot
            {
                Target = pair.Key,
                Value = pair.Value.Value,
                IsActivelyGrabbed = pair.Value.IsActivelyGrabbed,
                Origin = pair.Value.Origin
            };
        }
    }

    public bool IsInProgrammerState(ChannelTarget target)
    {
        return _entries.ContainsKey(target);
    }

    /// <inheritdoc />
    public bool HasActiveEntries => !_entries.IsEmpty;

    public bool TryGetEntry(ChannelTarget target, out ProgrammerFaderSnapshot entry)
    {
        if (_entries.TryGetValue(target, out ProgrammerEntry stored))
        {
            entry = new ProgrammerFaderSnapshot
            {
                Target = target,
                Value = stored.Value,
                IsActivelyGrabbed = stored.IsActivelyGrabbed,
                Origin = stored.Origin
            };
            return true;
        }

        // On a miss the out value is default, so callers must check the return value.
        entry = default;
        return false;
    }

    /// <summary>
    /// Counter bumped by <see cref="BumpVersion"/> on every state change.
    /// Read atomically.
    /// </summary>
    public long Version
    {
        get { return Interlocked.Read(ref _version); }
    }

    private void BumpVersion()
    {
        Interlocked.Increment(ref this._version);
    }

    public void Clear()
    {
        // Only the live buffer is cleared. A pending stash survives and can still be restored.
        _entries.Clear();
        this.BumpVersion();
    }

    /// <inheritdoc />
    public void ClearTargets(IEnumerable<ChannelTarget>? targets)
    {
        // A null sequence returns without bumping Version, whereas an empty sequence still bumps
        // it.
        if (targets is null)
        {
            return;
        }

        foreach (ChannelTarget target in targets)
        {
            _entries.TryRemove(target, out _);
        }

        this.BumpVersion();
    }

    /// <summary>
    /// Removes every programmer entry that belongs to one of the supplied
    /// fixture ids. Resolves each <see cref="ChannelTarget.ChannelId"/> to its
    /// parent fixture through the injected <see cref="IChannelKindResolver"/>;
    /// entries whose channel isn't known to the resolver are left alone.
    /// Removes nothing when no resolver was supplied at construction.
    /// </summary>
    public void ClearFixtures(IEnumerable<Guid>? fixtureIds)
    {
        if (fixtureIds == null)
        {
            return;
        }

        // Reuses a caller's HashSet directly, keeping its comparer; any other sequence is copied.
        HashSet<Guid> fixtureSet = fixtureIds as HashSet<Guid> ?? new HashSet<Guid>(fixtureIds);
        if (fixtureSet.Count == 0)
        {
            return;
        }

        foreach (ChannelTarget key in _entries.Keys)
        {
            // ChannelTarget → ChannelId → resolver key → AttributeKey.FixtureId.
            Guid? channelMaybe = this._resolver?.ResolveKey(key.ChannelId)?.FixtureId;

            if (channelMaybe.HasValue && fixtureSet.Contains(channelMaybe.Value))
            {
                _entries.TryRemove(key, out ProgrammerEntry _);
            }
        }

        // Bumps Version even when the resolver is absent and nothing was removed.
        this.BumpVersion();
    }

    /// <summary>
    /// Removes every programmer entry whose channel resolves, through the injected
    /// <see cref="IChannelKindResolver"/>, to one of the supplied zero-based DMX addresses.
    /// Removes nothing when no resolver was supplied at construction.
    /// </summary>
    public void ClearAddresses(IEnumerable<int>? dmxAddresses)
    {
        if (dmxAddresses == null)
        {
            return;
        }

        HashSet<int> addressSet = new HashSet<int>(dmxAddresses);
        if (addressSet.Count == 0)
        {
            return;
        }

        foreach (ChannelTarget key in _entries.Keys)
        {
            // The resolver gives one-based addresses, as the programmer adapter reads them.
            int? address = this._resolver?.ResolveDmxAddress(key);

            if (address.HasValue && addressSet.Contains(address.Value - 1))
            {
                _entries.TryRemove(key, out ProgrammerEntry _);
            }
        }

        this.BumpVersion();
    }

    /// <summary>
    /// Moves the current programmer edits into the stash and clears them.
    /// The stash is kept until <see cref="RestoreFromStash"/> or
    /// <see cref="DropStash"/> releases it.
    /// </summary>
    public void StashAndClear()
    {
        // The snapshot replaces any earlier stash, so stashing twice loses the first stash.
        this._stash = new ConcurrentDictionary<ChannelTarget, ProgrammerEntry>(this._entries);
        this._entries.Clear();
        this.BumpVersion();
    }

    /// <summary>
    /// Restores programmer edits previously stashed by
    /// <see cref="StashAndClear"/>, without overwriting entries that exist
    /// again. The stash is cleared after restore (one-shot).
    /// </summary>
    public void RestoreFromStash()
    {
        ConcurrentDictionary<ChannelTarget, ProgrammerEntry>? stash = this._stash;
        if (stash == null)
        {
            return;
        }

        foreach (KeyValuePair<ChannelTarget, ProgrammerEntry> pair in stash)
        {
            // TryAdd lets entries created since the stash win over the stashed versions.
            _entries.TryAdd(pair.Key, pair.Value);
        }

        this._stash = null;
        this.BumpVersion();
    }

    /// <summary>
    /// Drops the stash without restoring.
    /// </summary>
    public void DropStash()
    {
        // Version is not bumped, because the live entries are unchanged.
        this._stash = null;
    }

    /// <summary>
    /// Drops the named channel entries from the stash without restoring them.
    /// No-op when no stash is pending.
    /// </summary>
    public void DropFromStash(IReadOnlyCollection<Guid> channelIds)
    {
        ConcurrentDictionary<ChannelTarget, ProgrammerEntry>? stash = this._stash;
        if (stash == null)
        {
            return;
        }

        foreach (Guid channelId in channelIds)
        {
            // Only keys equal to a ChannelTarget built from the id alone are removed.
            stash.TryRemove(new ChannelTarget(channelId), out _);
        }
    }

    private void OnFixturesChanged(FixtureStoreDiff diff)
    {
        // Flattens every removed fixture into its channel ids, so both the live and stashed
        // entries for those channels are purged.
        this.RemoveChannels(diff.RemovedFixtures.SelectMany(fixture => fixture.Channels).Select(channel => channel.Id));
    }

    /// <summary>
    /// Immutable value type. The with-expressions in the mutators create copies, and equality
    /// compares all three fields, which the TryUpdate comparison relies on.
    /// </summary>
    private readonly struct ProgrammerEntry : IEquatable<ProgrammerEntry>
    {
        private readonly byte _value;

        /// <summary>True if this channel's value is actively grabbed.</summary>
        private readonly bool _isActivelyGrabbed;

        /// <summary>Who authored this entry.</summary>
        private readonly ProgrammerEntryOrigin _origin;

        /// <summary>The current override value (0-255).</summary>
        public required byte Value
        {
            get => this._value;
            init => this._value = value;
        }

        /// <summary>True if this channel's value is actively grabbed.</summary>
        public required bool IsActivelyGrabbed
        {
            get => this._isActivelyGrabbed;
            init => this._isActivelyGrabbed = value;
        }

        /// <summary>Who authored this entry.</summary>
        public required ProgrammerEntryOrigin Origin
        {
            get => this._origin;
            init => this._origin = value;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("ProgrammerEntry");
            builder.Append(" { ");
            if (this.PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Value = ");
            builder.Append(this.Value);
            builder.Append(", IsActivelyGrabbed = ");
            builder.Append(this.IsActivelyGrabbed);
            builder.Append(", Origin = ");
            builder.Append(this.Origin);
            return true;
        }

        public static bool operator !=(ProgrammerEntry left, ProgrammerEntry right)
        {
            return !(left == right);
        }

        public static bool operator ==(ProgrammerEntry left, ProgrammerEntry right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Combines the three fields in the same order used by Equals, so equal entries hash
            // alike.
            return ((EqualityComparer<byte>.Default.GetHashCode(this._value) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.IsActivelyGrabbed)) * -1521134295) + EqualityComparer<ProgrammerEntryOrigin>.Default.GetHashCode(this.Origin);
        }

        public override bool Equals(object? obj)
        {
            return obj is ProgrammerEntry && this.Equals((ProgrammerEntry)obj);
        }

        public bool Equals(ProgrammerEntry other)
        {
            if (EqualityComparer<byte>.Default.Equals(this._value, other._value))
            {
                return EqualityComparer<bool>.Default.Equals(this.IsActivelyGrabbed, other.IsActivelyGrabbed) && EqualityComparer<ProgrammerEntryOrigin>.Default.Equals(this.Origin, other.Origin);
            }
            return false;
        }
    }
}
