using System;
using System.Reactive.Disposables;
using System.Threading;
using RALBENOR.Data.Logger;
using RALBENOR.Utils.Analytics;
using Sentry;

namespace RALBENOR.Diagnostics;

/// <summary>
/// Startup/load phase timeline for the log, Sentry breadcrumbs and hang triage.
/// Pure instrumentation — never changes startup ordering or behavior. When no
/// <see cref="Logger"/> is set, phase messages are recorded as Sentry breadcrumbs.
/// </summary>
public static class StartupTrace
{
    private const string PhaseTag = "startup.phase";

    public static IRalbenorLogger? Logger { get; set; }

    /// <summary>Logs phase start, drops a breadcrumb and starts a child Sentry span.
    /// Dispose logs the measured duration, drops a done breadcrumb, restores the
    /// previous phase tag and finishes the span. If the phase is still open after
    /// stuckAfter (15 s by default), one stuck message is captured and flushed.</summary>
    public static IDisposable Phase(string name, TimeSpan? stuckAfter = null)
    {
        var start = DateTime.UtcNow;
        // The enclosing phase tag is captured so nested phases can restore it on dispose instead
        // of clearing it.
        var (parentTag, hadParent) = (default(string), false);
        SentrySdk.ConfigureScope(scope =>
        {
            if (scope.Tags.TryGetValue(PhaseTag, out var existing))
            {
                parentTag = existing;
                hadParent = true;
            }
            scope.SetTag(PhaseTag, name);
        });
        InternalTraceLog(Logger, $"[startup] phase.start: {name}");
        Breadcrumbs.Drop("System", $"startup.phase.start:{name}");
        var span = SentrySdk.GetSpan()?.StartChild($"app.startup.{name}", name);
        // Shared by the timer and the disposer; 1 means the phase has ended and the stuck report
        // must not fire.
        int closed = 0;
        var stuckTimer = new Timer(
            _ => RunTimerCallback(() =>
            {
                // Dispose may race the timer, so the report is skipped once the phase is closed.
                if (Volatile.Read(ref closed) != 0) return;
                var elapsedS = (int)(DateTime.UtcNow - start).TotalSeconds;
                var stuckMs = $"[startup] phase.STUCK: {name} (>{elapsedS}s — likely hung)";
                Logger?.LogInfo(stuckMs);
                SentrySdk.CaptureMessage($"Startup phase '{name}' exceeded {elapsedS}s — likely hung", scope =>
                {
                    scope.Level = SentryLevel.Warning;
                    scope.SetTag("startup.phase.stuck", name);
                    scope.SetTag("startup.phase.elapsed_s", elapsedS.ToString());
                    // Fingerprinting on the phase name groups repeated hangs of the same phase
                    // into one issue.
                    scope.Fingerprint = ["startup-stuck", name];
                }, SentryLevel.Info);
                // Flushed without awaiting so the report can leave even if the process is then
                // killed as hung.
                SentrySdk.FlushAsync(TimeSpan.FromSeconds(5));
            }),
            null, stuckAfter is { } s ? s : TimeSpan.FromSeconds(15), Timeout.InfiniteTimeSpan);
        return Disposable.Create(() =>
        {
            // Makes dispose idempotent: a second call logs nothing and does not restore the tag
            // twice.
            if (Interlocked.Exchange(ref closed, 1) != 0) return;
            // Stopping the timer first narrows the window where a stuck report follows completion.
            stuckTimer.Dispose();
            var elapsedMs = (int)(DateTime.UtcNow - start).TotalMilliseconds;
            var doneMs = $"[startup] phase.done: {name} ({elapsedMs}ms)";
            InternalTraceLog(Logger, doneMs);
            Breadcrumbs.Drop("System", $"startup.phase.done:{name}", $"{elapsedMs}ms");
            SentrySdk.ConfigureScope(scope =>
            {
                if (hadParent)
                    scope.SetTag(PhaseTag, parentTag!);
                else
                    scope.UnsetTag(PhaseTag);
            });
            span?.Finish(SpanStatus.Ok);
        });

        // Diagnostics must never throw from the timer thread.
        static void RunTimerCallback(Action stuck)
        {
            try { stuck(); } catch {}
        }
    }

    /// <summary>
    /// Without a logger, messages go to breadcrumbs so early phases before logging is set up are
    /// still recorded.
    /// </summary>
    private static void InternalTraceLog(IRalbenorLogger? logger, string message)
    {
        if (logger != null)
            logger.LogInfo(message);
        else
            SentrySdk.AddBreadcrumb(message, "startup");
    }
}
