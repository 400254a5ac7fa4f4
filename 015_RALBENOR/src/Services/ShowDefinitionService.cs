using System;
using System.Reactive.Subjects;
using System.Threading;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;

namespace RALBENOR.Services;

/// <summary>
/// Publishes <see cref="ShowDefinitionState"/> snapshots for the live show. New subscribers
/// receive the current state first, then each newly published snapshot.
/// </summary>
public sealed class ShowDefinitionService : IShowDefinition, IDisposable
{
    /// <summary>
    /// BehaviorSubject replays the latest value, so a new subscriber immediately receives the
    /// current snapshot.
    /// </summary>
    private readonly BehaviorSubject<ShowDefinitionState> _structureChanged;
    /// <summary>
    /// Volatile so Current can be read without the lock and still see the latest published
    /// reference.
    /// </summary>
    private volatile ShowDefinitionState _current = new ShowDefinitionState();
    private readonly Lock _lock = new Lock();

    public ShowDefinitionService()
    {
        _structureChanged = new BehaviorSubject<ShowDefinitionState>(_current);
    }

    /// <summary>Latest published snapshot.</summary>
    public ShowDefinitionState Current => _current;

    /// <summary>Replays the current state on subscribe, then yields each new snapshot.</summary>
    public IObservable<ShowDefinitionState> StructureChanged => _structureChanged;

    /// <summary>Replaces the current state and publishes unconditionally.</summary>
    public void SetState(ShowDefinitionState newState)
    {
        ArgumentNullException.ThrowIfNull(newState);
        // Only the assignment is locked; OnNext runs outside so subscribers never execute while
        // the lock is held.
        using (_lock.EnterScope())
        {
            _current = newState;
        }
        // Published even when the new state is the same reference as before, unlike Update.
        _structureChanged.OnNext(newState);
    }

    /// <summary>
    /// Invokes <paramref name="updater"/> with the current state under the lock and publishes the
    /// result. If the updater returns the same reference it received, nothing is published.
    /// </summary>
    public void Update(Func<ShowDefinitionState, ShowDefinitionState> updater)
    {
        ArgumentNullException.ThrowIfNull(updater);
        ShowDefinitionState published = null;
        using (_lock.EnterScope())
        {
            // The updater runs under the lock, so concurrent Update calls are serialized and each
            // one sees the previous result. It must not call back into this service.
            var next = updater(_current);
            // Returning the same instance signals no change; a modified copy must be a new object
            // to be published.
            if (!ReferenceEquals(next, _current))
            {
                _current = next;
                published = next;
            }
        }
        if (published != null)
        {
            _structureChanged.OnNext(published);
        }
    }

    /// <summary>Resets to a new, empty state and publishes.</summary>
    public void Reset()
    {
        SetState(new ShowDefinitionState());
    }

    /// <summary>
    /// After disposal, SetState and Update will fail when they publish.
    /// </summary>
    public void Dispose()
    {
        _structureChanged.Dispose();
    }
}
