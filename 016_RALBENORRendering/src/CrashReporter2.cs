/*
 * Registers a static handler with the native renderer on construction and clears it on Dispose.
 * Each reported command buffer error becomes a breadcrumb, a debug log line and a Sentry message
 * tagged with its code and category. ReportException is static and does not depend on that
 * registration.
 */
using RALBENOR.Utils;
using RALBENOR.Utils.Analytics;
using Sentry;

/// <summary>
/// Forwards command buffer errors reported by the native renderer to breadcrumbs,
/// the debug log and Sentry.
/// </summary>
internal sealed class CrashReporter2 : IDisposable
{
    private readonly NativeRhi.CommandBufferErrorCallback callback;
    private bool disposed;

    public CrashReporter2()
    {
        // The delegate is kept in a field so it stays reachable while native code holds its
        // pointer, since a delegate passed only as an argument could be collected.
        callback = Write;
        NativeRhi.RalbenorRhiSetCommandBufferErrorCallback(callback);
    }

    private static void Write(int code, string category, string details)
    {
        Breadcrumbs.Drop("render", "render", $"step-{code}:{category}");
        ClaudeDebugLog.Write($"[RENDER] step-{code}:{category}:{details}");

        SentrySdk.CaptureMessage($"[RENDER] {details}", scope =>
        {
            scope.Level = SentryLevel.Error;
            scope.SetTag("step", code.ToString());
            scope.SetTag("timing", category);
            scope.SetExtra("message", details);
        }, SentryLevel.Info);
    }

    internal static void ReportException(Exception exception)
    {
        Breadcrumbs.Drop("render.exception", "render", exception.GetType().Name);
        SentrySdk.CaptureException(exception);
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        // Passing null clears the native registration, and the flag set above makes repeated
        // Dispose calls do this only once.
        NativeRhi.RalbenorRhiSetCommandBufferErrorCallback(null);
    }
}
