using System.Reactive.Concurrency;
using System.Reactive.Disposables;

namespace RALBENOR.Data.Time;

/// <summary>
/// A real (non-virtual) <see cref="IScheduler"/> driven by an arbitrary <see cref="TimeProvider"/>.
/// Swapping the production <see cref="TimeProvider"/> for a fake one gives tests full control of time.
/// </summary>
public sealed class TimeProviderScheduler : LocalScheduler, ISchedulerPeriodic
{
    private readonly TimeProvider m_clock;

    /// <summary>
    /// Creates a scheduler delegating all time handling to the supplied <paramref name="clock"/>,
    /// e.g. <see cref="TimeProvider.System"/> in production or a controllable provider in tests.
    /// </summary>
    public TimeProviderScheduler(TimeProvider clock)
    {
        m_clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <inheritdoc />
    public override DateTimeOffset Now => m_clock.GetUtcNow();

    /// <inheritdoc />
    public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
    {
        ArgumentNullException.ThrowIfNull(action);

        var d = new SingleAssignmentDisposable();
        var t = new BooleanDisposable();
        ITimer? timer = null;

        // The timer fires once, because the period is infinite. The callback disposes the timer
        // itself, and `t` stops the action if the caller has already disposed the result.
        timer = m_clock.CreateTimer(_ =>
        {
            timer?.Dispose();
            if (!t.IsDisposed)
            {
                // Whatever disposable the action returns is held in `d`, so disposing the returned
                // composite also cancels any work the action scheduled.
                d.Disposable = action(this, state);
            }
        }, null, Scheduler.Normalize(dueTime), Timeout.InfiniteTimeSpan);

        // Disposing the composite marks `t` first, then kills the timer and then the work the
        // action scheduled.
        return new CompositeDisposable(t, Disposable.Create(() => timer.Dispose()), d);
    }

    /// <inheritdoc />
    public IDisposable SchedulePeriodic<TState>(TState state, TimeSpan period, Func<TState, TState> action)
    {
        ArgumentNullException.ThrowIfNull(action);

        var gate = new object();
        var currentState = state;
        var t = new BooleanDisposable();

        // The due time equals the period, so the first tick comes one period after scheduling, not
        // immediately.
        var timer = m_clock.CreateTimer(_ =>
        {
            // The lock keeps state updates in order if timer callbacks overlap on the thread pool.
            lock (gate)
            {
                if (!t.IsDisposed)
                {
                    currentState = action(currentState);
                }
            }
        }, null, Scheduler.Normalize(period), Scheduler.Normalize(period));

        return new CompositeDisposable(t, timer);
    }

    /// <inheritdoc />
    public override IStopwatch StartStopwatch()
    {
        return new ProviderStopwatch(m_clock);
    }

    private sealed class ProviderStopwatch : IStopwatch
    {
        private readonly TimeProvider m_clock;
        private readonly long m_start;

        public ProviderStopwatch(TimeProvider clock)
        {
            m_clock = clock;
            // Elapsed is measured on the provider's own timestamp scale, so a fake clock advances
            // it too.
            m_start = clock.GetTimestamp();
        }

        public TimeSpan Elapsed => m_clock.GetElapsedTime(m_start);
    }
}
