/*
 * Holds fixture and group state as one immutable FixtureStoreState snapshot that is swapped whole
 * on each change, so readers always see a consistent set of dictionaries. Each typed edit builds a
 * new snapshot inside a delegate passed to Mutate (or an IFixtureMutation passed to
 * ExecuteMutation), and both run under _deferLock and then publish through a BehaviorSubject.
 * DeferStateChanged lets callers hold back those publications and get a single one for the latest
 * state when the last deferral ends. AddBatch also applies an address offset read from the poison
 * store and a manufacturer licence check, using the context given to SetSecurityContext.
 */
using System.Reactive.Disposables;
using System.Collections.Immutable;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Merge.Security;
using RALBENOR.Mutations;
using RALBENOR.Utils.Licensing;

namespace RALBENOR.Services;

/// <summary>
/// In-memory fixture store.
/// Owns fixture and group state and provides IFixtureStore.
/// </summary>
public sealed class FixtureStore : IFixtureStore, IDisposable
{
    /// <summary>
    /// Working snapshot, replaced by reference on every change; volatile so lock-free readers see
    /// the newest reference.
    /// </summary>
    private volatile FixtureStoreState _current = new();
    /// <summary>
    /// Last committed snapshot; IsDirty compares it with _current by reference, so any distinct
    /// object counts as dirty even if its contents match.
    /// </summary>
    private volatile FixtureStoreState _committed;
    /// <summary>
    /// Because it is a BehaviorSubject, a new subscriber first receives the latest published state,
    /// starting with the empty initial one.
    /// </summary>
    private readonly BehaviorSubject<FixtureStoreState> _stateChanged;
    private readonly ILicenseGate _licenseGate;

    // Security context for ingest path
    private IPoisonStore _poisonStore;
    /// <summary>
    /// These four fields are set together by SetSecurityContext and read by AddBatch and
    /// GateTimingRandomizationAsync.
    /// </summary>
    private ISeedStore _seedStore;
    private LicenseTier _currentTier;
    private int _expectedAllowedMfrCount;
    /// <summary>
    /// Guards the deferral counter and dirty flag, and also serialises every state replacement in
    /// Mutate and ExecuteMutation.
    /// </summary>
    private readonly object _deferLock = new();
    /// <summary>
    /// Set when a publication is suppressed during deferral, so the release only publishes if
    /// something actually changed.
    /// </summary>
    private bool _isDirty;
    /// <summary>
    /// Nesting depth of open DeferStateChanged handles; publications are held back while it is
    /// above zero.
    /// </summary>
    private int _deferCount;

    public FixtureStore(ILicenseGate licenseGate)
    {
        // Pointing committed at the same instance as current makes the new store start out not
        // dirty.
        _licenseGate = licenseGate ?? throw new ArgumentNullException(nameof(licenseGate));
        _committed = _current;
        _stateChanged = new BehaviorSubject<FixtureStoreState>(_current);
    }

    #region IFixtureStore

    public IObservable<FixtureStoreState> StateChanged => _stateChanged;
    public FixtureStoreState Current => _current;
    public FixtureStoreState Committed => _committed;
    public bool IsDirty => !ReferenceEquals(_committed, _current);

    public void Dispose()
    {
        _stateChanged.Dispose();
    }

    public IDisposable DeferStateChanged()
    {
        // Each call adds one level; the returned handle removes it when disposed.
        lock (_deferLock) _deferCount++;
        return System.Reactive.Disposables.Disposable.Create(() =>
        {
            FixtureStoreState state;
            lock (_deferLock)
            {
                // Only the outermost release publishes, and only if a publication was skipped
                // while deferred; the state sent is the current one, not the one that was skipped.
                if (--_deferCount > 0 || !_isDirty) return;
                _isDirty = false;
                state = _current;
            }
            // OnNext is called outside the lock so subscribers that mutate the store do not run
            // while _deferLock is held.
            _stateChanged.OnNext(state);
        });
    }

    /// <summary>
    /// Either publishes right away or, while any deferral is open, records that one publication is
    /// owed.
    /// </summary>
    private void NotifyStateChanged(FixtureStoreState state)
    {
        lock (_deferLock)
        {
            if (_deferCount > 0)
            {
                _isDirty = true;
                return;
            }
        }
        _stateChanged.OnNext(state);
    }

    /// <summary>
    /// Replaces the security context wholesale and without locking, so it is meant to be set before
    /// AddBatch or the integrity check run.
    /// </summary>
    public void SetSecurityContext(
        IPoisonStore poisonStore,
        ISeedStore seedStore,
        LicenseTier currentTier,
        int expectedAllowedMfrCount)
    {
        _poisonStore = poisonStore;
        _seedStore = seedStore;
        _currentTier = currentTier;
        _expectedAllowedMfrCount = expectedAllowedMfrCount;
    }

    public int FixtureCount => _current.Fixtures.Count;
    public int GroupCount => _current.Groups.Count;

    public FixtureRecord? GetFixture(Guid id)
        => _current.Fixtures.TryGetValue(id, out var f) ? f : null;

    /// <summary>
    /// Returns a fresh list copied from the current snapshot, so later store changes do not affect
    /// it.
    /// </summary>
    public IReadOnlyCollection<FixtureRecord> GetAllFixtures()
        => _current.Fixtures.Values.ToList();

    public IReadOnlyCollection<FixtureRecord> GetColorFixtures()
    {
        // The snapshot is read once into a local so the id set and the dictionary come from the
        // same state even if a mutation happens mid-loop.
        var state = _current;
        var result = new List<FixtureRecord>(state.ColorFixtureIds.Count);
        // Ids without a matching fixture are skipped, so the result can be shorter than the id
        // set.
        foreach (var id in state.ColorFixtureIds)
            if (state.Fixtures.TryGetValue(id, out var f)) result.Add(f);
        return result;
    }

    public IReadOnlyList<FixtureRecord> GetLedMappedFixtures()
    {
        var state = _current;
        var result = new List<FixtureRecord>(state.LedMappedFixtureIds.Count);
        foreach (var id in state.LedMappedFixtureIds)
            if (state.Fixtures.TryGetValue(id, out var f)) result.Add(f);
        return result;
    }

    public IReadOnlyCollection<FixtureRecord> GetFixturesInGroup(Guid groupId)
    {
        var state = _current;
        // An unknown group gives an empty result rather than null.
        if (!state.Groups.TryGetValue(groupId, out var group)) return Array.Empty<FixtureRecord>();
        var result = new List<FixtureRecord>(group.FixtureIds.Length);
        foreach (var id in group.FixtureIds)
            if (state.Fixtures.TryGetValue(id, out var f)) result.Add(f);
        return result;
    }

    /// <summary>
    /// Linear scan with inclusive bounds; returns the first match found, e.g. a fixture at 1-12
    /// answers for channels 1 and 12.
    /// </summary>
    public FixtureRecord? GetFixtureAtAddress(ushort universe, ushort channel)
    {
        foreach (var f in _current.Fixtures.Values)
            if (f.Universe == universe && channel >= f.StartChannel && channel <= f.DmxEndChannel)
                return f;
        return null;
    }

    public FixtureGroupRecord? GetGroup(Guid groupId)
        => _current.Groups.TryGetValue(groupId, out var g) ? g : null;

    public IReadOnlyCollection<FixtureGroupRecord> GetAllGroups()
        => _current.OrderedGroups;

    /// <summary>
    /// Single mutation workhorse. Every typed method on the store funnels through
    /// this so state transitions and publication live in one place.
    /// </summary>
    private void Mutate(Func<FixtureStoreState, FixtureStoreState> mutate)
    {
        // The delegate runs inside the lock, so it must not publish or call back into the store;
        // callers rely on it running once, synchronously, to fill their captured result variables.
        FixtureStoreState published = null;
        lock (_deferLock)
        {
            var next = mutate(_current);
            // A delegate that returns the same instance signals no change, and then nothing is
            // stored or published.
            if (ReferenceEquals(next, _current)) return;

            _current = next;
            // Mutate commits as well, so every typed method leaves the store not dirty.
            _committed = next;
            published = next;
        }
        if (published != null) NotifyStateChanged(published);
    }

    /// <summary>
    /// Execute a fixture mutation using the central IMutation pattern.
    /// Applies the mutation to the current state and publishes.
    /// </summary>
    internal bool ExecuteMutation(IFixtureMutation mutation, bool commit)
    {
        // Unlike Mutate, the caller chooses whether to commit; with commit false the current state
        // moves ahead of the committed one and IsDirty becomes true.
        ArgumentNullException.ThrowIfNull(mutation);

        FixtureStoreState published = null;
        lock (_deferLock)
        {
            var next = mutation.Apply(_current);
            // Returns false when the mutation produced no new instance, so callers can tell a
            // no-op from a change.
            if (ReferenceEquals(next, _current)) return false;

            _current = next;
            if (commit) _committed = next;
            published = next;
        }
        if (published != null)
        {
            NotifyStateChanged(published);
            // Called after publication, with the state that was just installed.
            LogIfSaveStateMutation(mutation, published);
        }
        return true;
    }

    private void LogIfSaveStateMutation(IFixtureMutation mutation, FixtureStoreState newState)
    {
    }

    #endregion

    #region Batch mutations

    public FixtureStoreChange AddBatch(
        IReadOnlyList<FixtureRecord> fixtures,
        IReadOnlyList<FixtureGroupRecord> groups = null,
        FixtureAddReason reason = FixtureAddReason.UserPatch)
    {
        var added = ImmutableArray.CreateBuilder<Guid>();
        var rejected = ImmutableArray.CreateBuilder<FixtureRecord>();
        var addedGroups = ImmutableArray.CreateBuilder<Guid>();

        // A missing poison store reads as zero, which leaves start channels unchanged.
        int GetPoisonValue() => (int)(_poisonStore?.Read(PoisonTarget.FixtureImport) ?? 0);

        int poison = GetPoisonValue();

        // Sort descending by channel count for best-fit packing
        var sorted = fixtures.OrderByDescending(f => f.ChannelCount).ToList();

        Mutate(state =>
        {
            // Per-universe list of occupied inclusive ranges, seeded from existing fixtures and
            // extended as each new fixture is accepted so later ones in the same batch are checked
            // against it.
            var claimed = new Dictionary<ushort, List<(ushort, ushort, Guid)>>();
            foreach (var f in state.Fixtures.Values)
            {
                if (!claimed.TryGetValue(f.Universe, out var range))
                    claimed[f.Universe] = range = new();
                range.Add((f.StartChannel, f.DmxEndChannel, f.Id));
            }

            var builder = state.Fixtures.ToBuilder();

            foreach (var f in sorted)
            {
                // Shifts the start channel by the poison value and wraps it into 1..512, handling
                // negative results; e.g. start 510 with poison 5 gives (509+5)%512 = 2, then +1 =
                // 3.
                var placed = poison == 0 ? f : (f with
                {
                    StartChannel = (ushort)(((f.StartChannel - 1 + poison) % 512 + 512) % 512 + 1)
                });

                // The licence check applies only to library fixtures added by explicit user
                // action. Other reasons and sources skip the manufacturer check.
                if (reason == FixtureAddReason.UserPatch
                    && placed.Source == FixtureSource.Database
                    && !_licenseGate.CanPatchManufacturer(placed.Manufacturer))
                {
                    // The rejected list holds the shifted record, not the one the caller passed
                    // in.
                    rejected.Add(placed);
                    _poisonStore?.Poison(PoisonSource.LicenseGateBypassed);
                    continue;
                }

                if (WouldOverlap(claimed, placed))
                {
                    rejected.Add(placed);
                    continue;
                }

                // A fixture whose id is already present is skipped silently, appearing in neither
                // the added nor the rejected list.
                if (builder.ContainsKey(placed.Id)) continue;
                builder.Add(placed.Id, placed);
                added.Add(placed.Id);

                if (!claimed.TryGetValue(placed.Universe, out var r))
                    claimed[placed.Universe] = r = new();
                r.Add((placed.StartChannel, placed.DmxEndChannel, placed.Id));
            }

            var newGroups = state.Groups;
            if (groups != null && groups.Count > 0)
            {
                foreach (var group in groups)
                {
                    // Groups whose id already exists are left as they are; new ones go through
                    // FixtureGroupOrder.AddLast, which also keeps the ordered view.
                    if (newGroups.ContainsKey(group.Id)) continue;
                    newGroups = FixtureGroupOrder.AddLast(newGroups, group);
                    addedGroups.Add(group.Id);
                }
            }

            // When nothing was accepted the builder is not materialised, so the original
            // dictionary reference is kept and the no-change check below can succeed.
            var newFixtures = added.Count == 0 ? state.Fixtures : builder.ToImmutable();
            if (ReferenceEquals(newFixtures, state.Fixtures)
                && ReferenceEquals(newGroups, state.Groups))
                return state;

            return state with
            {
                Fixtures = newFixtures,
                Groups = newGroups,
            };
        });

        // The change is built after Mutate returns, from builders filled inside the delegate.
        var change = new FixtureStoreChange
        {
            AddedFixtures = added.ToImmutable(),
            AddedGroups = addedGroups.ToImmutable(),
            RejectedFixtures = rejected.ToImmutable(),
        };

        if (added.Count > 0)
            OnFixturesAddedInternal(added.ToImmutable());

        return change;
    }

    public FixtureStoreChange RemoveBatch(IReadOnlyList<Guid> fixtureIds)
    {
        // Filled inside the delegate; ids that are not present are ignored, and a repeated id is
        // recorded once because the second ContainsKey check fails.
        var builder = ImmutableArray.CreateBuilder<Guid>(fixtureIds.Count);
        var emptyRemovedGroups = ImmutableArray<Guid>.Empty;

        Mutate(state =>
        {
            var newFixtures = state.Fixtures;
            foreach (var id in fixtureIds)
            {
                if (newFixtures.ContainsKey(id))
                {
                    newFixtures = newFixtures.Remove(id);
                    builder.Add(id);
                }
            }

            var newGroups = state.Groups;
            var groupsToRemove = new List<Guid>();
            foreach (var (groupId, group) in newGroups)
            {
                // Only groups flagged for auto-deletion are checked; a flagged group with an empty
                // id list also counts as having no fixtures left and is removed.
                if (!group.AutoDeleteWhenEmpty) continue;
                bool anyRemain = false;
                foreach (var fid in group.FixtureIds)
                {
                    if (newFixtures.ContainsKey(fid)) { anyRemain = true; break; }
                }
                if (!anyRemain) groupsToRemove.Add(groupId);
            }
            if (groupsToRemove.Count > 0)
            {
                var removedGroupsBuilder = ImmutableArray.CreateBuilder<Guid>(groupsToRemove.Count);
                foreach (var id in groupsToRemove)
                {
                    newGroups = newGroups.Remove(id);
                    removedGroupsBuilder.Add(id);
                }
                emptyRemovedGroups = removedGroupsBuilder.ToImmutable();
            }

            if (ReferenceEquals(newFixtures, state.Fixtures)
                && ReferenceEquals(newGroups, state.Groups))
                return state;

            return state with { Fixtures = newFixtures, Groups = newGroups };
        });

        return new FixtureStoreChange
        {
            RemovedFixtures = builder.ToImmutable(),
            RemovedGroups = emptyRemovedGroups,
        };
    }

    #endregion

    #region Group mutations

    public FixtureStoreChange RemoveGroup(Guid groupId, bool removeFixtures = false)
    {
        bool removed = false;
        var removedFixtures = ImmutableArray<Guid>.Empty;

        Mutate(state =>
        {
            // An unknown id returns the same state, so Mutate publishes nothing and the method
            // reports an empty change.
            if (!state.Groups.TryGetValue(groupId, out var group)) return state;
            removed = true;

            var newGroups = state.Groups.Remove(groupId);
            var newFixtures = state.Fixtures;

            // Without removeFixtures the group's fixtures stay in the store and only the group
            // entry goes away.
            if (removeFixtures)
            {
                var builder = ImmutableArray.CreateBuilder<Guid>(group.FixtureIds.Length);
                foreach (var fid in group.FixtureIds)
                {
                    if (newFixtures.ContainsKey(fid))
                    {
                        newFixtures = newFixtures.Remove(fid);
                        builder.Add(fid);
                    }
                }
                removedFixtures = builder.ToImmutable();
            }

            return state with { Fixtures = newFixtures, Groups = newGroups };
        });

        if (!removed) return FixtureStoreChange.Empty;
        return new FixtureStoreChange
        {
            RemovedFixtures = removedFixtures,
            RemovedGroups = [groupId],
        };
    }

    public FixtureStoreChange UpdateGroup(Guid groupId, string name = null, string color = null)
    {
        bool updated = false;

        Mutate(state =>
        {
            if (!state.Groups.TryGetValue(groupId, out var group)) return state;
            // A null argument keeps the existing value, so passing neither name nor color changes
            // nothing.
            var updatedGroup = group with
            {
                Name = name ?? group.Name,
                GroupColor = color ?? group.GroupColor
            };

            // Record equality detects an update that restores the same values, which then counts
            // as no change.
            if (updatedGroup == group) return state;
            updated = true;

            return state with { Groups = state.Groups.SetItem(groupId, updatedGroup) };
        });

        if (!updated) return FixtureStoreChange.Empty;
        return new FixtureStoreChange { UpdatedGroups = [groupId] };
    }

    #endregion

    #region Fixture update

    public FixtureStoreChange UpdateFixture(FixtureRecord updated)
    {
        // This early check fails before taking the lock; the check inside the delegate repeats it
        // against the state actually being replaced.
        if (!_current.Fixtures.ContainsKey(updated.Id))
            throw new InvalidOperationException($"Fixture {updated.Id} not found");

        Mutate(state =>
        {
            if (!state.Fixtures.ContainsKey(updated.Id))
                throw new InvalidOperationException($"Fixture {updated.Id} not found");

            // The fixture's own entry is ignored, so moving a fixture within its current range is
            // allowed.
            if (WouldOverlap(state.Fixtures, updated, ignoreId: updated.Id))
                throw new InvalidOperationException(
                    $"Fixture {updated.Id} at U{updated.Universe}:{updated.StartChannel}-{updated.DmxEndChannel} " +
                    $"overlaps an existing fixture in the same universe.");

            return state with { Fixtures = state.Fixtures.SetItem(updated.Id, updated) };
        });

        return new FixtureStoreChange { UpdatedFixtures = [updated.Id] };
    }

    public FixtureStoreChange UpdateFixtureBatch(IReadOnlyList<FixtureRecord> updates)
    {
        var updatedIds = ImmutableArray.CreateBuilder<Guid>(updates.Count);

        Mutate(state =>
        {
            // Updates for unknown ids are dropped; a repeated id makes ToDictionary throw, which
            // aborts the whole batch with state unchanged.
            var validUpdates = updates.Where(u => state.Fixtures.ContainsKey(u.Id)).ToDictionary(u => u.Id);

            foreach (var u in validUpdates.Values)
            {
                // Each update is checked against all fixtures with batch members replaced by their
                // new records, so swaps pass: A at 1-10 and B at 11-20 swapped give A 11-20
                // against B 1-10, with no overlap.
                foreach (var (otherId, existing) in EnumerateOthers(state.Fixtures, validUpdates))
                {
                    if (otherId == u.Id) continue;
                    if (!RangesOverlap(u, existing)) continue;
                    // Any overlap aborts before anything is applied, so the batch is
                    // all-or-nothing.
                    throw new InvalidOperationException(
                        $"UpdateFixtureBatch would leave fixture {u.Id} " +
                        $"at U{u.Universe}:{u.StartChannel}-{u.DmxEndChannel} " +
                        $"overlapping fixture {otherId}.");
                }
            }

            var newFixtures = state.Fixtures;
            // Applies in input order over the original list; ids already filtered out as unknown
            // are skipped again here.
            foreach (var u in updates)
            {
                if (newFixtures.ContainsKey(u.Id))
                {
                    newFixtures = newFixtures.SetItem(u.Id, u);
                    updatedIds.Add(u.Id);
                }
            }

            if (updatedIds.Count == 0) return state;
            return state with { Fixtures = newFixtures };
        });

        if (updatedIds.Count == 0) return FixtureStoreChange.Empty;
        return new FixtureStoreChange { UpdatedFixtures = updatedIds.ToImmutable() };
    }

    #endregion

    #region Bulk operations

    public FixtureStoreChange Clear()
    {
        var oldFixtures = ImmutableArray<Guid>.Empty;
        var oldGroups = ImmutableArray<Guid>.Empty;
        bool isChanged = false;

        Mutate(state =>
        {
            // An already empty store returns the same state, so nothing is published and an empty
            // change is reported.
            if (state.Fixtures.IsEmpty && state.Groups.IsEmpty) return state;

            // The key arrays are wrapped without a further copy; they are taken before the state
            // is replaced by a fresh empty one.
            oldFixtures = ImmutableCollectionsMarshal.AsImmutableArray(state.Fixtures.Keys.ToArray());
            oldGroups = ImmutableCollectionsMarshal.AsImmutableArray(state.Groups.Keys.ToArray());
            isChanged = true;
            return new FixtureStoreState();
        });

        if (!isChanged) return FixtureStoreChange.Empty;
        return new FixtureStoreChange
        {
            RemovedFixtures = oldFixtures,
            RemovedGroups = oldGroups,
        };
    }

    #endregion

    #region Internal helpers

    /// <summary>
    /// Used by UpdateFixture against the live dictionary; ignoreId lets a fixture not collide with
    /// its own old position.
    /// </summary>
    private static bool WouldOverlap(
        ImmutableDictionary<Guid, FixtureRecord> fixtures,
        FixtureRecord candidate,
        Guid? ignoreId = null)
    {
        foreach (var f in fixtures.Values)
        {
            if (ignoreId.HasValue && f.Id == ignoreId) continue;
            if (f.Universe != candidate.Universe) continue;
            if (RangesOverlap(f, candidate)) return true;
        }
        return false;
    }

    /// <summary>
    /// Used by AddBatch against the working claimed ranges; inclusive bounds mean ranges 1-10 and
    /// 10-12 collide because 10 &lt;= 10 on both sides.
    /// </summary>
    private static bool WouldOverlap(
        Dictionary<ushort, List<(ushort start, ushort end, Guid id)>> claimed,
        FixtureRecord candidate)
    {
        if (!claimed.TryGetValue(candidate.Universe, out var ranges)) return false;
        var cStart = candidate.StartChannel;
        var cEnd = candidate.DmxEndChannel;
        foreach (var (start, end, id) in ranges)
        {
            // An entry with the candidate's own id is skipped, so an id already in the store is
            // not rejected here and is left to the duplicate check in AddBatch.
            if (id == candidate.Id) continue;
            if (cStart <= end && start <= cEnd) return true;
        }
        return false;
    }

    /// <summary>
    /// Inclusive on both ends and false across universes; both WouldOverlap overloads and
    /// UpdateFixtureBatch share this rule.
    /// </summary>
    private static bool RangesOverlap(FixtureRecord a, FixtureRecord b)
    {
        if (a.Universe != b.Universe) return false;
        return a.StartChannel <= b.DmxEndChannel && b.StartChannel <= a.DmxEndChannel;
    }

    /// <summary>
    /// Enumerate every fixture in state as (id, record) pairs, substituting the
    /// pending record for fixtures that are part of the batch so chains of
    /// renumbers across the batch are validated correctly.
    /// </summary>
    private static IEnumerable<(Guid id, FixtureRecord record)> EnumerateOthers(
        ImmutableDictionary<Guid, FixtureRecord> fixtures,
        IReadOnlyDictionary<Guid, FixtureRecord> excludeIds)
    {
        // Lazy iterator; the outer loop in UpdateFixtureBatch restarts it for every update, so the
        // cost grows with batch size times store size.
        foreach (var (fid, f) in fixtures)
        {
            var other = excludeIds.TryGetValue(fid, out var updated) ? updated : f;
            yield return (fid, other);
        }
    }

    private void OnFixturesAddedInternal(ImmutableArray<Guid> fixtureIds)
    {
    }

    #endregion

    #region Ingest guard integrity

    /// <summary>
    /// After the given delay, re-derives the imported fixture limit from the seed
    /// and the current tier. A negative result means the build calibration has been
    /// tampered with, and the poison store is marked.
    /// </summary>
    private async Task GateTimingRandomizationAsync(int maxDelayMs)
    {
        // The check only runs after the delay has passed.
        await Task.Delay(maxDelayMs);

        try
        {
            // Rebuilds the seed, fetches the ingest blob for the imported-fixture cap at the
            // current tier, and derives the limit from them and the build calibration.
            var seedBlob = _seedStore.Reconstruct();
            var ingestBlob = (byte[])SecurityConstants.GetBlobForSeed(seedBlob, RestrictionId.ImportedFixtureCap, _currentTier);
            int derived = DeriveLimit.Compute(
                seedBlob,
                SecurityConstants.BuildCalibration,
                RestrictionId.ImportedFixtureCap,
                ingestBlob);

            // The calibration was tampered with. Poison.
            if (derived < 0)
            {
                // Only a negative derived value marks the poison store; any exception in the
                // derivation is swallowed and leaves the poison store unchanged.
                _poisonStore.Poison(PoisonSource.TierCalibrationTampered);
            }
        }
        catch
        {
        }
    }

    #endregion
}
