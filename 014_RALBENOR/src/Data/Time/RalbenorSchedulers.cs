using System.Reactive.Concurrency;

namespace RALBENOR.Data.Time;

/// <summary>
/// Concrete <see cref="IRalbenorSchedulers"/> built on top of a <see cref="TimeProvider"/>.
/// All schedulers share the same injected time axis, so production (system clock) and
/// tests (fake clock) drive the exact same code path.
/// </summary>
public sealed class RalbenorSchedulers : IRalbenorSchedulers
{
    private readonly IScheduler m_time;

    /// <param name="clock">The single shared time axis to drive every scheduler from.</param>
    public RalbenorSchedulers(TimeProvider clock)
    {
        // Every scheduler goes through one TimeProviderScheduler, so a fake clock injected here
        // controls all timing.
        m_time = new TimeProviderScheduler(clock);
    }

    public IScheduler Time => m_time;
}
