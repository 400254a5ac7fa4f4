using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;

namespace RALBENOR.Services;

/// <summary>
/// Tracks which fixture-level attribute families the user has explicitly set.
/// Driven by <see cref="IMutationDispatcher.UserPerformanceDispatched"/>: every
/// user-initiated dispatch whose mutation is an
/// <see cref="IPerformanceShowMutation"/> contributes its
/// <see cref="IPerformanceShowMutation.Touches"/> to the running set.
///
/// <para>
/// Read-only state, exposed via <see cref="FamiliesOn"/>.
/// </para>
///
/// <para>
/// Lifecycle: cleared when a show session attaches and whenever the mode
/// service reports a clear (for all fixtures or for the given ones).
/// </para>
/// </summary>
public sealed class TouchedAttributes : ITouchedAttributes, IShowSessionParticipant, IDisposable
{
    private readonly object @lock = new();
    private readonly Dictionary<Guid, HashSet<AttributeCategory>> _byFixture = new();
    private readonly Subject<Unit> _changed = new();
    private readonly CompositeDisposable _subscriptions = new();

    public TouchedAttributes(IMutationDispatcher dispatcher, IModeService mode)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(mode);

        _subscriptions.Add(dispatcher.UserPerformanceDispatched
            .Subscribe(OnUserPerformanceDispatched));
        _subscriptions.Add(mode.Cleared.Subscribe(OnModeCleared));
    }

    public IObservable<Unit> Changed => _changed;

    public IReadOnlySet<AttributeCategory> FamiliesOn(Guid fixtureId)
    {
        lock (@lock)
        {
            // Returns a copy taken under the lock, so callers can enumerate it while dispatches
            // keep mutating the stored set.
            return _byFixture.TryGetValue(fixtureId, out var set)
                ? new HashSet<AttributeCategory>(set)
                : _emptySet;
        }
    }

    private static readonly IReadOnlySet<AttributeCategory> _emptySet =
        new HashSet<AttributeCategory>();

    public void Clear(IReadOnlyCollection<System.Guid>? fixtureIds = null)
    {
        bool changed;
        lock (@lock)
        {
            if (fixtureIds is null)
            {
                // An already-empty clear reports no change, so a session attach on a fresh state
                // raises nothing.
                changed = _byFixture.Count > 0;
                _byFixture.Clear();
            }
            else
            {
                changed = false;
                foreach (var id in fixtureIds)
                    changed |= _byFixture.Remove(id);
            }
        }
        // Raised outside the lock so subscribers can call FamiliesOn without re-entering it; fires
        // only when something was actually removed.
        if (changed) _changed.OnNext(Unit.Default);
    }

    public ShowSessionPhase Phase => ShowSessionPhase.DataProjections;

    public void Attach(ShowSession session, CompositeDisposable sessionLifetime)
    {
        // Each new session starts with no hand-set families.
        Clear();
    }

    public void Dispose()
    {
        // Unsubscribe first so no dispatch can reach the subject after it is disposed.
        _subscriptions.Dispose();
        _changed.Dispose();
    }

    private void OnUserPerformanceDispatched(IPerformanceShowMutation mutation)
    {
        var changed = false;
        lock (@lock)
        {
            foreach (var key in mutation.Touches)
            {
                var category = key.Kind.ToCategory();
                // Kinds with no family are ignored and never create an empty entry for the
                // fixture.
                if (category == AttributeCategory.None) continue;
                if (!_byFixture.TryGetValue(key.FixtureId, out var set))
                    _byFixture[key.FixtureId] = set = new HashSet<AttributeCategory>();
                // Re-touching a family already recorded adds nothing, so repeated user actions on
                // the same family signal no change.
                changed |= set.Add(category);
            }
        }
        if (changed) _changed.OnNext(Unit.Default);
    }

    private void OnModeCleared(ClearScope scope)
    {
        // A null FixtureIds in the scope clears every fixture.
        Clear(scope.FixtureIds);
    }

}
