/*
 * Adapts an IHighResolutionTimer to IRalbenorTimer by forwarding each call. Start sets the period
 * and then starts the timer, Stop and WaitForTrigger pass straight through, and Dispose disposes
 * the wrapped timer.
 */
using HiResolutionTimer;
using System;

namespace RALBENOR.Data.Timers;

internal sealed class RalbenorTimerPeriodicWait : IRalbenorTimer
{
    private bool m_IsDisposed;
    private readonly IHighResolutionTimer m_highResolutionTimer;

    public RalbenorTimerPeriodicWait(IHighResolutionTimer highResolutionTimer)
    {
        CommunityToolkit.Diagnostics.Guard.IsNotNull(highResolutionTimer);
        m_highResolutionTimer = highResolutionTimer;
    }

    private IHighResolutionTimer m_IHighResolutionTimer => m_highResolutionTimer;

    public void Start(TimeSpan interval)
    {
        // The interval is truncated to whole milliseconds, so 0.9 ms becomes a period of 0.
        var milliseconds = (int)interval.TotalMilliseconds;
        
        m_IHighResolutionTimer.SetPeriod(milliseconds);
        m_IHighResolutionTimer.Start();
    }

    public void Stop()
    {
        m_IHighResolutionTimer.Stop();
    }

    public void WaitForTrigger()
    {
        m_IHighResolutionTimer.WaitForTrigger();
    }

    private void Disposing(bool disposing)
    {
        if (!m_IsDisposed)
        {
            // The wrapped timer is owned here and disposed only on the explicit Dispose path;
            // m_IsDisposed keeps a second Dispose from disposing it again.
            if (disposing)
            {
                m_highResolutionTimer?.Dispose();
            }

                      m_IsDisposed = true;
        }
    }
    public void Dispose()
    {
        Disposing(true);
        System.GC.SuppressFinalize(this);
    }
}
