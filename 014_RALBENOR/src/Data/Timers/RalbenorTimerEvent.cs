/*
 * Turns a System.Threading.Timer into a blocking tick source: the timer callback sets a
 * manual-reset event each period, and WaitForTrigger blocks on that event and then resets it, so
 * every wait needs a fresh tick. The event starts unsignaled, so Start must run before
 * WaitForTrigger returns.
 */
using System;
using CommunityToolkit.Diagnostics;
using System.Threading;

namespace RALBENOR.Data.Timers;

internal class RalbenorTimerEvent : IRalbenorTimer
{
    private bool m_IsDisposed;
    private readonly ManualResetEvent m_ManualResetEvent = new ManualResetEvent(false);
    private Timer? m_Timer;

    

    public RalbenorTimerEvent()
    {
    }

    private void TimerCallback(object? state)
    {
        m_ManualResetEvent.Set();
    }

    public void Start(TimeSpan interval)
    {
        var milliseconds = (int)interval.TotalMilliseconds;
        
        m_ManualResetEvent.Reset();
        // Due time 0 fires the first tick at once, so the first wait after Start returns almost
        // immediately; later ticks follow every interval, truncated to whole milliseconds (16.7 ms
        // gives 16).
        m_Timer = new Timer(TimerCallback, null, 0, milliseconds);
    }
    
    public void Stop()
    {
        m_Timer?.Dispose();
    }

    public void WaitForTrigger()
    {
        m_ManualResetEvent.WaitOne();
        // Ticks that arrive while nobody waits merge into one signal, because the event is only a
        // flag.
        m_ManualResetEvent.Reset();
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
        // Не змінюйте цей код. Розмістіть код очищ_ння в методі "Dispose(bool disposing)".
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
