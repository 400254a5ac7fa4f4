using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using RALBENOR.Data.Enums;

namespace RALBENOR.Services;

/// <summary>
/// "Where did this palette's value come from". The server owns this
/// session-only map, so every client sees the same links.
///
/// An <b>active association</b> means: the level written to this attribute
/// came from palette <c>P</c>, and nothing outside <c>P</c>'s own playback
/// has written the attribute since.
///
/// Three events erase an association:
///
/// 1. <b>A user-performance write to an associated attribute</b>:
///    <see cref="OnUserPerformanceDispatched"/> observes every
///    user-performance dispatch. For each entry in <c>Touches</c> it erases
///    the exact <c>(fixture, category)</c> association. This does not happen
///    while an <see cref="Applying"/> scope is open on the dispatching
///    thread.
///
/// 2. <b>Fixture cleared</b>: <see cref="OnCleared"/> subscribes to
///    <c>IModeService.Cleared</c> and drops the associations of exactly the
///    cleared fixtures (<c>ClearScope.FixtureIds</c>), or all of them when
///    that set is null.
///
/// 3. <b>Show session attached</b>: <see cref="Attach"/> drops every
///    association.
///
/// Thread-safety: every member is guarded by one lock. <see cref="Changed"/>
/// notifications fire OUTSIDE the lock.
/// </summary>
public sealed class PaletteProvenance : RALBENOR.Data.Services.IPaletteProvenance, RALBENOR.Data.Services.ILiveCarryOver, RALBENOR.Data.Services.IShowSessionParticipant, IDisposable
{
    private readonly RALBENOR.Data.Services.IModeService _modeService;
    private readonly RALBENOR.Data.Services.IFixtureStore _fixtures;
    /// <summary>The thread that last opened an <see cref="Applying"/> scope,
    /// or 0 when no scope is open.</summary>
    private int _owningThread;
    /// <summary>The number of <see cref="Applying"/> scopes currently open
    /// (scopes can nest).</summary>
    private int _scopeDepth;
    /// <summary>The number of <see cref="Applying"/> scopes open on each
    /// thread, keyed by managed thread id.</summary>
    private readonly Dictionary<int, int> _threadDepth = new Dictionary<int, int>();
    private readonly object _gate = new object();
    private readonly Dictionary<RALBENOR.Data.Models.State.Palettes.PaletteLinkKey, Guid> _association =
        new Dictionary<RALBENOR.Data.Models.State.Palettes.PaletteLinkKey, Guid>();
    private readonly Subject<Unit> _changed = new Subject<Unit>();
    /// <summary>Subscriptions to the dispatcher and the mode-clear event;
    /// disposed once by <see cref="Dispose"/>.</summary>
    private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

    public PaletteProvenance(RALBENOR.Mutations.IMutationDispatcher dispatcher, RALBENOR.Data.Services.IModeService mode, RALBENOR.Data.Services.IFixtureStore fixtures)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        _modeService = mode ?? throw new ArgumentNullException(nameof(mode));
        _fixtures = fixtures ?? throw new ArgumentNullException(nameof(fixtures));
        _subscriptions.Add(dispatcher.UserPerformanceDispatched.Subscribe(this.OnUserPerformanceDispatched));
        // Mode-clear reset: the association of an attribute whose fixture
        // was just cleared must not survive into the next playback of that
        // fixture.
        _subscriptions.Add(mode.Cleared.Subscribe(this.OnCleared));
    }

    public IObservable<Unit> Changed => _changed;

    public Guid? PaletteOf(RALBENOR.Data.Models.State.Palettes.PaletteLinkKey key)
    {
        lock (_gate) { return _association.TryGetValue(key, out Guid id) ? id : null; }
    }

    /// <summary>The keys currently associated with one palette, copied
    /// under the monitor's own lock.</summary>
    public IReadOnlyList<RALBENOR.Data.Models.State.Palettes.PaletteLinkKey> KeysFrom(Guid paletteId)
    {
        lock (_gate)
        {
            return _association.Where(p => p.Value == paletteId).Select(p => p.Key).ToList();
        }
    }

    public void Forget(IReadOnlyCollection<RALBENOR.Data.Models.State.Palettes.PaletteLinkKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        bool changed = false;
        lock (_gate)
        {
            foreach (RALBENOR.Data.Models.State.Palettes.PaletteLinkKey key in keys)
            {
                // Keys that are not present are ignored; Changed fires only if at least one key
                // was removed.
                changed |= _association.Remove(key); // value-agnostic
            }
        }
        // Changed fires outside the lock so a subscriber can call back into this class without
        // deadlocking on the gate.
        if (changed) { _changed.OnNext(Unit.Default); }
    }
    public IDisposable Applying(Guid paletteId, IReadOnlyCollection<RALBENOR.Data.Models.State.Palettes.PaletteLinkKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        bool changed = false;
        int thread = Environment.CurrentManagedThreadId;
        lock (_gate)
        {
            foreach (RALBENOR.Data.Models.State.Palettes.PaletteLinkKey key in keys)
            {
                // Changed fires only if some key was new or pointed at another palette;
                // re-applying the same palette to the same keys is silent.
                if (!_association.TryGetValue(key, out Guid current) || current != paletteId) { _association[key] = paletteId; changed = true; }
            }
            // Thread AND depth, NOT depth alone: only dispatches on the
            // thread that opened the scope are exempt from erasure.
            _owningThread = thread;
            _threadDepth[thread] = _threadDepth.GetValueOrDefault(thread) + 1;
            _scopeDepth++;
        }
        if (changed) { _changed.OnNext(Unit.Default); }
        return Disposable.Create(() => { this.LeaveThread(thread); this.CloseScope(); });
    }

    public IReadOnlyList<RALBENOR.Mutations.IShowMutation> CarriedWith(IReadOnlySet<Guid> channelIds, IReadOnlySet<Guid> dimmerFixtureIds)
    {
        ArgumentNullException.ThrowIfNull(channelIds);
        ArgumentNullException.ThrowIfNull(dimmerFixtureIds);
        List<KeyValuePair<RALBENOR.Data.Models.State.Palettes.PaletteLinkKey, Guid>> snapshot;
        // Copy under the lock, then read the fixture store outside it, so the gate is never held
        // while calling into another service.
        lock (_gate) { snapshot = _association.ToList(); }
        // With no associations there is nothing to carry, and the fixture store is not read at
        // all.
        if (snapshot.Count == 0) { return Array.Empty<RALBENOR.Mutations.IShowMutation>(); }
        IReadOnlyCollection<RALBENOR.Data.Fixtures.FixtureRecord> all = _fixtures.GetAllFixtures();
        var byId = all.ToDictionary(static f => f.Id);
        // A key whose fixture is no longer in the store is dropped from the result. The rest are
        // grouped by palette, so each palette gives one LinkPalette. For example, three carried
        // keys from palette A and one from B give two mutations.
        return snapshot
            .Where(p => byId.TryGetValue(p.Key.FixtureId, out RALBENOR.Data.Fixtures.FixtureRecord? f) && Carries(p.Key, f, channelIds, dimmerFixtureIds))
            .GroupBy(static p => p.Value, static p => p.Key)
            .Select(g => (RALBENOR.Mutations.IShowMutation)new RALBENOR.Mutations.Show.LinkPalette(g.Key, g.ToList(), all))
            .ToList();
    }

    public RALBENOR.Data.Services.ShowSessionPhase Phase => RALBENOR.Data.Services.ShowSessionPhase.DataProjections;

    /// <summary>Session-start reset: a new show session starts with no
    /// associations.</summary>
    public void Attach(RALBENOR.Data.Services.ShowSession session, CompositeDisposable sessionLifetime) => this.DropFixtures(null);
    public void Dispose()
    {
        // Unsubscribe first so no handler can push to the subject after it is disposed.
        _subscriptions.Dispose();
        _changed.Dispose();
    }
    /// <summary>Handler for <c>IMutationDispatcher.UserPerformanceDispatched</c>: erases the
    /// association of exactly the attribute(s) the write touched. It does nothing
    /// while an <c>Applying</c> scope is open on the dispatching thread.</summary>
    private void OnUserPerformanceDispatched(RALBENOR.Mutations.IPerformanceShowMutation committed)
    {
        // Only a write made in the normal mode erases an association.
        if (_modeService.CurrentMode != RALBENOR.Data.Enums.RalbenorMode.Normal) { return; }
        bool changed = false;
        lock (_gate)
        {
            // Checked before the scope test so a dispatch with nothing to erase returns at once.
            if (_association.Count == 0) { return; }
            // A dispatch from the thread holding an Applying scope is the palette's own playback,
            // so its writes keep the association; other threads still erase while the scope is
            // open.
            if (_scopeDepth > 0 && _threadDepth.ContainsKey(Environment.CurrentManagedThreadId)) { return; }
            foreach (RALBENOR.Mutations.AttributeKey key in committed.Touches)
            {
                // Touches are mapped from attribute kind to category; several touches of the same
                // category remove one key, and later removes find nothing.
                changed |= _association.Remove(new RALBENOR.Data.Models.State.Palettes.PaletteLinkKey(key.FixtureId, key.Kind.ToCategory()));
            }
        }
        if (changed) { _changed.OnNext(Unit.Default); }
    }

    /// <summary>
    /// Drop every association record for the cleared fixtures (or every
    /// record, for a fixtures==null clear-all).
    /// </summary>
    private void DropFixtures(IReadOnlyCollection<Guid>? cleared)
    {
        bool changed = false;
        lock (_gate)
        {
            if (cleared == null)
            {
                // Clearing an empty map raises no Changed notification.
                changed = _association.Count > 0;
                _association.Clear();
            }
            else
            {
                var ids = cleared.ToHashSet();
                // The matching keys are copied to a list first because removing from the
                // dictionary while enumerating its Keys would throw.
                foreach (RALBENOR.Data.Models.State.Palettes.PaletteLinkKey key in _association.Keys.Where(k => ids.Contains(k.FixtureId)).ToList())
                {
                    changed |= _association.Remove(key);
                }
            }
        }
        if (changed) { _changed.OnNext(Unit.Default); }
    }

    private void OnCleared(RALBENOR.Data.Services.ClearScope clear) => this.DropFixtures(clear.FixtureIds);

    private void LeaveThread(int thread)
    {
        lock (_gate)
        {
            if (_threadDepth.TryGetValue(thread, out int depth) && depth > 1) { _threadDepth[thread] = depth - 1; }
            else { _threadDepth.Remove(thread); }
        }
    }

    /// <summary>
    /// Closes one <see cref="Applying"/> scope. When the last open scope
    /// closes, the owning-thread mark is reset.</summary>
    private void CloseScope()
    {
        lock (_gate)
        {
            // Reset the thread mark only when the outermost scope closes, so a nested scope
            // closing does not re-enable erasure on the owning thread. Each returned disposable is
            // expected to be disposed once; an extra dispose drives the depth below zero.
            if (--_scopeDepth == 0) { _owningThread = 0; }
        }
    }

    /// <summary>Whether an association is carried along with the given
    /// channels: the fixture has a channel of the key's palette family among
    /// <paramref name="channelIds"/>, or the key is a dimmer key of a fixture
    /// in <paramref name="dimmerFixtureIds"/>.</summary>
    private static bool Carries(RALBENOR.Data.Models.State.Palettes.PaletteLinkKey key, RALBENOR.Data.Fixtures.FixtureRecord fixture, IReadOnlySet<Guid> channelIds, IReadOnlySet<Guid> dimmerFixtureIds)
    {
        // A channel counts only when its function maps to the key's family and its id is in the
        // set. The dimmer set lets a dimmer key carry over without naming a dimmer channel.
        return fixture.Channels.Any(c => RALBENOR.Data.Fixtures.ChannelKinds.PaletteFamily(c.Metadata.Function) == key.Family && channelIds.Contains(c.Id))
            || (key.Family == RALBENOR.Data.Fixtures.AttributeCategory.Intensity && dimmerFixtureIds.Contains(fixture.Id));
    }
}
