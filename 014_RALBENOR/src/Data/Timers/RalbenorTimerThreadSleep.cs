/*
 * Produces periodic ticks without a timer object. Start records the interval and restarts a
 * stopwatch; each WaitForTrigger passes the running stopwatch and the interval in milliseconds to
 * ITimingProvider.WaitExactly, then restarts the stopwatch for the next period. Stop sets the
 * interval to zero, which doubles as the stopped flag.
 */
using CommunityToolkit.Diagnostics;
using System;
using System.Diagnostics;

namespace RALBENOR.Data.Timers;

internal class RalbenorTimerThreadSleep : IRalbenorTimer
{
    private readonly ITimingProvider m_TimingProvider;
    private Stopwatch m_Stopwatch;
    private TimeSpan m_Interval;
    private bool m_IsDisposed;

    public RalbenorTimerThreadSleep(ITimingProvider timingProvider)
    {
        Guard.IsNotNull(timingProvider);
        m_TimingProvider = timingProvider;
        m_Stopwatch = new Stopwatch();
        m_Interval = TimeSpan.Zero;
    }

    private ITimingProvider Provider => m_TimingProvider;

    public void Start(TimeSpan interval)
    {
        m_Interval = interval;
        m_Stopwatch.Restart();
    }

    public void Stop()
    {
        m_Interval = TimeSpan.Zero;
    }

    public void WaitForTrigger()
    {
        if (m_Interval != TimeSpan.Zero)
        {
            var milliseconds = (int)m_Interval.TotalMilliseconds;
            Provider.WaitExactly(m_Stopwatch, milliseconds);
            // The stopwatch restarts when the wait returns, so time the caller spends between
            // waits counts toward the next period.
            m_Stopwatch.Restart();
            return;
        }

        // Reached when WaitForTrigger runs before Start, after Stop, or after Start with
        // TimeSpan.Zero.
        throw new Exception("Timer stoped");
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!m_IsDisposed)
        {
            m_IsDisposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
