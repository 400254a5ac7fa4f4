using Avalonia.Threading;
using RALBENOR.Utils.Analytics;
using System;
using System.Threading;
using System.Threading.Tasks;

// Detects UI-thread stalls: a dispatcher timer records a heartbeat every second and a
// background loop drops breadcrumbs when the heartbeat stalls and when it resumes.
namespace RALBENOR.Diagnostics;

public static class UiThreadHeartbeat
{
    private static long _lastBeat;
    private static int _running;

    /// <summary>
    /// Starts the watchdog. Call once after the Avalonia app is constructed.
    /// </summary>
    public static void Start(TimeSpan? stallThreshold = null)
    {
        // Repeat calls are ignored, so only one timer and one watch loop ever run.
        if (Interlocked.Exchange(ref _running, 1) != 0) return;
        var threshold = (long)(stallThreshold ?? TimeSpan.FromSeconds(5)).TotalMilliseconds;
        // Seeded now so the first check does not see a huge gap from zero.
        _lastBeat = Environment.TickCount64;

        // Runs on the UI dispatcher, so the timestamp only advances while the UI thread is
        // processing work.
        DispatcherTimer.Run(() =>
        {
            Volatile.Write(ref _lastBeat, Environment.TickCount64);
            return true;
        }, TimeSpan.FromSeconds(1));

        _ = Task.Run(async () =>
        {
            var stalled = false;
            while (true)
            {
                await Task.Delay(1000).ConfigureAwait(false);
                try
                {
                    // TickCount64 is monotonic, so clock changes cannot fake or hide a stall.
                    var deltaMs = Environment.TickCount64 - Volatile.Read(ref _lastBeat);
                    // The stalled flag limits reporting to one breadcrumb per stall rather than
                    // one per second.
                    if (deltaMs > threshold && !stalled)
                    {
                        Breadcrumbs.Drop("System", "UiThread.Stalled", $"{deltaMs}ms");
                        stalled = true;
                    }
                    else if (deltaMs < 1500 && stalled)
                    {
                        Breadcrumbs.Drop("System", "UiThread.Resumed");
                        stalled = false;
                    }
                }
                catch { }
            }
        });
    }
}
