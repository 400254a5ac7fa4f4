using System.Reactive.Disposables;

namespace RALBENOR.Data.Services;

/// <summary>
/// Lets a wait for the next frame step the frame queue (<see cref="StepFrame"/>) until every
/// registered view that asked for a frame has drawn one, and releases the waits each time
/// <see cref="Notify"/> is called.
/// </summary>
public sealed class ScreenCatchUp : IScreenCatchUp
{
    /// <summary>
    /// Frames one wait may step forward before it gives up.
    /// </summary>
    public const int MaxStepsPerWait = 64;

    private readonly List<(Func<bool> Catching, Func<bool>? RequestFrame)> _watchers = [];

    private readonly List<TaskCompletionSource> _waiters = [];

    public Action? StepFrame { get; set; }

    public bool IsCatchingUp
    {
        get
        {
            foreach (var watcher in _watchers)
            {
                if (watcher.Catching())
                    return true;
            }

            return false;
        }
    }

    public IDisposable Register(Func<bool> isCatchingUp) => AddWatcher(isCatchingUp, null);

    public IDisposable Register(Func<bool> isCatchingUp, Func<bool> requestFrame)
    {
        ArgumentNullException.ThrowIfNull(requestFrame);
        return AddWatcher(isCatchingUp, requestFrame);
    }

    private IDisposable AddWatcher(Func<bool> isCatchingUp, Func<bool>? requestFrame)
    {
        ArgumentNullException.ThrowIfNull(isCatchingUp);
        var watcher = (Catching: isCatchingUp, RequestFrame: requestFrame);
        _watchers.Add(watcher);
        return Disposable.Create(() =>
        {
            _watchers.Remove(watcher);
            // Notify releases pending waits, so none is left waiting on a removed view.
            Notify();
        });
    }

    public Task NextFrameAsync()
    {
        // Each watcher is asked for a frame first; only when one of them asked is the queue stepped.
        var catching = false;
        // A copy is walked because a requestFrame callback may register or dispose watchers.
        foreach (var watcher in _watchers.ToArray())
            catching |= watcher.RequestFrame?.Invoke() ?? false;

        // With no watcher asking for a frame, nothing is waited for and the queue is never
        // stepped.
        if (!catching)
            return Task.CompletedTask;

        // Continuations run asynchronously so a Notify called from inside a step does not resume
        // the waiting code there.
        var waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _waiters.Add(waiter);

        var steps = 0;
        // Stepping stops as soon as Notify completes this wait, or at once when no StepFrame is
        // set.
        while (StepFrame is { } step && !waiter.Task.IsCompleted)
        {
            // Throwing here keeps a view that never draws from stepping the queue forever.
            if (steps >= MaxStepsPerWait)
                throw new InvalidOperationException(
                    $"A view drawn through its own renderer drew no frame in {MaxStepsPerWait} "
                    + "stepped frames.");

            step();
            steps++;
        }

        return waiter.Task;
    }

    public void Notify()
    {
        if (_waiters.Count == 0)
            return;

        // The list is copied and cleared first, so waits added while these are released stay
        // pending.
        var released = _waiters.ToArray();
        _waiters.Clear();
        foreach (var waiter in released)
            waiter.TrySetResult();
    }
}
